/*
 * Describes one detected camera: its provider, two names and the resolutions it offers. One of
 * those resolutions can be chosen as current, and the chosen one fixes the reported frame size and
 * its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeRel.Camera
{
    public class CameraInformation
    {
        private readonly List<CameraResolution> resolutions;
        private CameraResolution selectedResolution;

        public ICameraProvider Provider { get; private set; }

        public string FriendlyName { get; }
        public string DeviceName { get; }

        public CameraResolution[] AvailableResolutions => resolutions.ToArray();

        public CameraResolution CurrentResolution
        {
            get => selectedResolution;
            set
            {
                // Contains compares by reference, because CameraResolution does not override
                // Equals. Only an instance taken from AvailableResolutions passes, and null throws
                // unless null was added.
                if (!AvailableResolutions.Contains(value))
                {
                    throw new InvalidOperationException(
                        "The resolution does not belong to the list of available resolutions");
                }

                selectedResolution = value;
            }
        }

        /// <summary>
        /// Is -1 when no resolution is selected. For example, with three resolutions and the second
        /// one selected, it returns 1.
        /// </summary>
        public int ResolutionIndex => Array.IndexOf(AvailableResolutions, CurrentResolution);

        /// <summary>
        /// Falls back to 640 by 480 while no resolution is selected.
        /// </summary>
        public int FrameWidth => CurrentResolution?.Width ?? 640;

        public int FrameHeight => CurrentResolution?.Height ?? 480;

        public CameraInformation(ICameraProvider provider, string friendlyName, string deviceName)
        {
            resolutions = new List<CameraResolution>();

            Provider = provider;

            FriendlyName = friendlyName;
            DeviceName = deviceName;
        }

        public void Add(CameraResolution resolution)
        {
            resolutions.Add(resolution);
        }
    }
}
