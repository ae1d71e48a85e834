/*
 * Finds DirectShow cameras and turns a chosen one into a DirectShowCameraDevice. Scan lists every
 * camera the scanner reports, with each resolution and its image formats. ConfigureCamera checks
 * by friendly name that the camera is still attached, opens a handle at the configured size and
 * builds the device. All devices receive the provider's Vis4Handles and VisionSystem.
 */
using System;
using System.Linq;
using ObmeRel.Camera;
using ObmeRel.Camera.Providers;
using ObmeRel.System;
using Ralvenia.DirectShow;

namespace ObmeRel.DirectShowProvider
{
    public class DirectShowCameraProvider : Camera.CameraProviderBase
    {
        private readonly Vis4Handles vis4Handles;
        private readonly VisionSystem visionSystem;

        public DirectShowCameraProvider(Vis4Handles vis4Handles, VisionSystem visionSystem)
        {
            Name = "DirectShow";
            this.vis4Handles = vis4Handles;
            this.visionSystem = visionSystem;
        }

        /// <summary>
        /// Friendly names are compared exactly and case-sensitively; a missing camera throws
        /// InvalidOperationException.
        /// </summary>
        public override CameraDevice ConfigureCamera(int cameraNumber, CameraInformation cameraInformation)
        {
            var scanner = new CameraScanner();
            var cameraFound = scanner.Scan().Any(i => i.FriendlyName == cameraInformation.FriendlyName);
            if (!cameraFound)
            {
                throw new InvalidOperationException("Camera is not defined");
            }

            var handle = CreateCameraHandle(cameraInformation);
            return new DirectShowCameraDevice(vis4Handles, visionSystem, cameraInformation, handle, cameraNumber);
        }

        /// <summary>
        /// Scans again through Scan and returns null rather than throwing when the name is absent.
        /// </summary>
        public DSCameraHandle CreateCameraHandle(CameraInformation cameraInformation)
        {
            var cameraFound = this.Scan().Any(s => s.FriendlyName == cameraInformation.FriendlyName);
            if (!cameraFound)
            {
                return null;
            }

            // The handle is opened at the width and height stored in cameraInformation, which sets
            // the frame size the device later splits.
            return new DSCameraHandle(cameraInformation.FriendlyName, cameraInformation.FrameWidth, cameraInformation.FrameHeight) { IsBGR = true };
        }

        /// <summary>
        /// Disposing the device closes its camera handle.
        /// </summary>
        public override void DestroyCamera(CameraDevice cameraDevice)
        {
            cameraDevice.Dispose();
        }

        public override CameraInformation[] Scan()
        {
            var cameraList = new global::System.Collections.Generic.List<CameraInformation>();
            var scanner = new CameraScanner();
            var cameras = scanner.Scan();
            foreach (var camera in cameras)
            {
                var resolutions = camera.Resolutions.Select(r => $"{Ralvenia.Common.Core.Util.StringUtils.ToString(r.Width)}x{Ralvenia.Common.Core.Util.StringUtils.ToString(r.Height)}").ToArray();
                // Yields the default value if a camera reports no resolutions, as the sequence is
                // then empty.
                var widestResolution = camera.Resolutions.OrderByDescending(r => r.Width).FirstOrDefault();
                var largestResolutionIndex = camera.Resolutions.ToList().IndexOf(widestResolution);
                var cameraInformation = new CameraInformation(this, camera.FriendlyName, camera.DevicePath);
                // Each resolution becomes a CameraResolution carrying its image types as strings.
                foreach (var resolution in camera.Resolutions)
                {
                    var cameraResolution = new CameraResolution(resolution.Width, resolution.Height);
                    cameraInformation.Add(cameraResolution);
                    foreach (var format in resolution.ImageTypes)
                    {
                        cameraResolution.AddFormat(format.ToString());
                    }
                }

                cameraList.Add(cameraInformation);
            }
            return cameraList.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the Vis4Handles given to the constructor.
            this.vis4Handles.Dispose();
        }
    }
}
