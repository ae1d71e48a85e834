/*
 * Records which camera sits in which numbered slot, with its names, provider and chosen resolution
 * index, and reads that record back from a file in the configuration directory. Either Save
 * overload refills five parallel lists and then writes them out through the shared private Save.
 * Load fills the same lists from the file, and GetCameraDetails reads them by position.
 * CameraCount and GetCameraDetails only report data while ValidConfiguration is true, which needs
 * a successful save or a loaded file whose version matches CurrentVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Serialization;
using Ralvenia.Common.Core.Util;

namespace ObmeRel.Camera
{
    public class CameraConfiguration
    {
        /// <summary>
        /// Save always writes this value, and Load accepts a file as valid only when its stored
        /// version equals it.
        /// </summary>
        private const int CurrentVersion = 2;
        private const string CameraFile = @"camera.config";

        /// <summary>
        /// The five lists are parallel: position i in each one describes the same camera, and
        /// Save(string) writes that position as the property Camera_i.
        /// </summary>
        private readonly List<int> cameraIndex = new List<int>();
        private readonly List<string> cameraFriendlyNames = new List<string>();
        private readonly List<string> cameraDeviceNames = new List<string>();
        private readonly List<int> cameraResolution = new List<int>();
        private readonly List<string> cameraProviders = new List<string>();
        private readonly ILogSource logSource;
        private readonly string configurationDirectory;

        public bool ValidConfiguration { get; private set; }

        public int Version { get; private set; }

        /// <summary>
        /// Reports zero while the configuration is invalid, so a caller looping up to CameraCount
        /// reads nothing from an outdated or unread file.
        /// </summary>
        public int CameraCount => ValidConfiguration ? cameraIndex.Count : 0;

        public CameraConfiguration(ILogService logService, string configurationDirectory)
        {
            logSource = logService.GetLogSource("CameraConfiguration");
            this.configurationDirectory = configurationDirectory;
        }

        /// <summary>
        /// Each camera is stored with the slot number the manager reports for it, in the order the
        /// manager's Cameras array returns them.
        /// </summary>
        public void Save(CameraManager cameraManager)
        {
            cameraIndex.Clear();
            cameraFriendlyNames.Clear();
            cameraDeviceNames.Clear();
            cameraResolution.Clear();
            cameraProviders.Clear();

            foreach (CameraDevice cameraDevice in cameraManager.Cameras)
            {
                int camIndex = cameraManager.GetCameraNumber(cameraDevice);
                int resolutionIndex = cameraDevice.Information.ResolutionIndex;

                cameraIndex.Add(camIndex);
                cameraFriendlyNames.Add(cameraDevice.Information.FriendlyName);
                cameraDeviceNames.Add(cameraDevice.Information.DeviceName);
                cameraProviders.Add(cameraDevice.Information.Provider.Name);
                cameraResolution.Add(resolutionIndex);
            }

            string cameraFile = GetCameraFile();
            Save(cameraFile);
        }

        /// <summary>
        /// Takes slot numbers and camera details straight from the dictionary, so a new mapping can
        /// be persisted before any device exists for it.
        /// </summary>
        public void Save(Dictionary<int, CameraInformation> configuration)
        {
            cameraIndex.Clear();
            cameraFriendlyNames.Clear();
            cameraDeviceNames.Clear();
            cameraResolution.Clear();
            cameraProviders.Clear();

            foreach (KeyValuePair<int, CameraInformation> detail in configuration)
            {
                int camIndex = detail.Key;
                CameraInformation cameraInformation = detail.Value;
                int resolutionIndex = cameraInformation.ResolutionIndex;

                cameraIndex.Add(camIndex);
                cameraFriendlyNames.Add(cameraInformation.FriendlyName);
                cameraDeviceNames.Add(cameraInformation.DeviceName);
                cameraProviders.Add(cameraInformation.Provider.Name);
                cameraResolution.Add(resolutionIndex);
            }

            string cameraFile = GetCameraFile();
            Save(cameraFile);
        }

        public bool DoesConfigurationExist()
        {
            string cameraFile = GetCameraFile();
            return File.Exists(cameraFile);
        }

        public void Load()
        {
            string cameraFile = GetCameraFile();

            // A missing file leaves everything untouched, so a fresh object keeps
            // ValidConfiguration false.
            if (!File.Exists(cameraFile))
            {
                return;
            }

            try
            {
                SerializationContainer container = Serializer.FromString(File.ReadAllText(cameraFile));
                SerializationProperty prop = container.GetProperty("Version");
                Version = prop.GetAttribute<int>("Value", 1);

                prop = container.GetProperty("CameraCount");
                int numCameras = prop.GetAttribute<int>("Value");

                // Each entry is looked up by the same Camera_i label that Save(string) writes, so
                // the stored CameraCount must match the number of entries.
                for (int i = 0; i < numCameras; i++)
                {
                    string propLabel = "Camera_" + StringUtils.ToString(i);
                    prop = container.GetProperty(propLabel);

                    int camIndex = prop.GetAttribute<int>("CameraIndex");
                    string camFriendlyName = prop.GetAttribute<string>("FriendlyName");
                    string deviceName = prop.GetAttribute<string>("DeviceName");
                    string providerName = prop.GetAttribute<string>("ProviderName");
                    int resolutionIndex = prop.GetAttribute<int>("ResolututionIndex");

                    cameraIndex.Add(camIndex);
                    cameraFriendlyNames.Add(camFriendlyName);
                    cameraDeviceNames.Add(deviceName);
                    cameraProviders.Add(providerName);
                    cameraResolution.Add(resolutionIndex);
                }

                // A file with an older version is still read into the lists but marked invalid,
                // which makes CameraCount zero and GetCameraDetails fail.
                ValidConfiguration = Version == CurrentVersion;
            }
            catch (Exception ex)
            {
                // A read or parse error is only logged, and ValidConfiguration is not set on this
                // path, so it keeps its earlier value.
                logSource.Log(ex, "");
            }
        }

        public bool GetCameraDetails(
            int index,
            out int camIndex,
            out string friendlyName,
            out string deviceName,
            out string providerName,
            out int resolutionIndex)
        {
            // These defaults are what callers receive on failure. For example, with two cameras
            // loaded, index 2 returns false with both numbers at -1 and the names null.
            camIndex = -1;
            friendlyName = null;
            deviceName = null;
            providerName = null;
            resolutionIndex = -1;

            bool found = false;

            if (ValidConfiguration && index >= 0 && index <= (cameraIndex.Count - 1))
            {
                found = true;

                camIndex = cameraIndex[index];
                friendlyName = cameraFriendlyNames[index];
                deviceName = cameraDeviceNames[index];
                providerName = cameraProviders[index];
                resolutionIndex = cameraResolution[index];
            }

            return found;
        }

        private string GetCameraFile()
        {
            return Path.Combine(configurationDirectory, CameraFile);
        }

        /// <summary>
        /// The header holds the version and the camera count, followed by one property per camera.
        /// ValidConfiguration is set only after the text is written, so a write that throws leaves
        /// it unchanged.
        /// </summary>
        private void Save(string file)
        {
            SerializationContainer container = new SerializationContainer("CameraConfiguration");

            SerializationProperty prop = container.Add("Version");
            prop.Add("Value", CurrentVersion);

            prop = container.Add("CameraCount");
            prop.Add("Value", cameraFriendlyNames.Count);

            for (int i = 0; i < cameraFriendlyNames.Count; i++)
            {
                string propLabel = "Camera_" + StringUtils.ToString(i);

                SerializationProperty camera = container.Add(propLabel);

                camera.Add("CameraIndex", cameraIndex[i]);
                camera.Add("FriendlyName", cameraFriendlyNames[i]);
                camera.Add("DeviceName", cameraDeviceNames[i]);
                camera.Add("ProviderName", cameraProviders[i]);
                camera.Add("ResolututionIndex", cameraResolution[i]);
            }

            string result = Serializer.ToString(container);
            FileUtils.WriteAllText(file, result);
            ValidConfiguration = true;
        }
    }
}
