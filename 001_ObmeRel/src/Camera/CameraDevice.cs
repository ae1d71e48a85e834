/*
 * Serves as the base for one opened camera. It pairs the camera's CameraInformation with a
 * thread-safe list of images that subclasses register through AddImage, plus a set of adjustable
 * settings. The threshold helpers forward to the first registered image. Disposing the device
 * disposes every image still in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeRel.System;
using ObmeRel.Tools;

namespace ObmeRel.Camera
{
    public abstract class CameraDevice : IDisposable
    {
        #region Members

        private readonly object lockObject;
        private readonly VisionSystem visionSystem;
        private readonly CameraInformation cameraInformation;
        private readonly List<VisionCameraImage> images;

        #endregion

        #region Properties

        public CameraInformation Information => cameraInformation;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while other threads add or
        /// remove images.
        /// </summary>
        public VisionCameraImage[] Images
        {
            get
            {
                lock (lockObject)
                {
                    return images.ToArray();
                }
            }
        }

        /// <summary>
        /// Starts true in the constructor. Only subclasses can change it.
        /// </summary>
        public bool CanAcquire { get; protected set; }

        /// <summary>
        /// Is the first image added, or null when none has been added yet. Unlike Images, it reads
        /// the list without taking the lock.
        /// </summary>
        public VisionCameraImage PrimaryImage => images.FirstOrDefault();

        public bool IsColor { get; protected set; }

        // Defines the file to be used to find the pixel calibration data.
        public string DefaultPixelCalibrationFile { get; internal set; }

        // Defines the file to be used to find the vision to robot calibration data.
        public string DefaultVisionToRobotCalibrationFile { get; internal set; }

        #region Properties


        /// <summary>
        /// Every setting starts with IsSupported false and no delegates attached, so reads return 0
        /// and writes do nothing until a subclass fills in its delegates.
        /// </summary>
        public CameraProperty<int> Gain { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> GainBoost { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Exposure { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Brightness { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Contrast { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Hue { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Saturation { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Sharpness { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Gamma { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> BacklightCompensation { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> PixelClock { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> WhiteBalance { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> ColorEnable { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Offset { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> GainRed { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> GainGreen { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> GainBlue { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Focus { get; private set; } = new CameraProperty<int>();

        public CameraProperty<int> Zoom { get; private set; } = new CameraProperty<int>();

        #endregion

        #endregion

        #region Constructor

        public CameraDevice(VisionSystem visionSystem, CameraInformation cameraInformation)
        {
            this.visionSystem = visionSystem;
            this.cameraInformation = cameraInformation;
            lockObject = new object();
            images = new List<VisionCameraImage>();
            CanAcquire = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Left to the concrete camera type. An image reaches Images and the dispose loop only once
        /// the subclass passes it to AddImage.
        /// </summary>
        public abstract VisionCameraImage CreateCameraImage();

        public void RemoveCameraImage(VisionCameraImage image)
        {
            lock (lockObject)
            {
                images.Remove(image);
            }
        }

        /// <summary>
        /// All three helpers act on PrimaryImage, so calling one before any image is added throws
        /// NullReferenceException.
        /// </summary>
        public void AutoThreshold(double x, double y, double angle, double width, double height)
        {
            PrimaryImage.AutoThreshold(x, y, angle, width, height);
        }

        public void ThresholdImage(int threshold, bool invert, IVisionTool visionTool)
        {
            PrimaryImage.ThresholdImage(threshold, invert, visionTool);
        }

        public void EdgeThresholdImage(int threshold, IVisionTool visionTool)
        {
            PrimaryImage.EdgeThresholdImage(threshold, visionTool);
        }

        /// <summary>
        /// Iterates the snapshot from Images, so removals from the list during the loop, such as
        /// RemoveCameraImage, do not break the enumeration.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose all created images
            foreach (VisionCameraImage image in Images)
            {
                image.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses call this to register an image, so it shows up in Images and PrimaryImage and
        /// is disposed with the device.
        /// </summary>
        protected void AddImage(VisionCameraImage image)
        {
            lock (lockObject)
            {
                images.Add(image);
            }
        }

        #endregion
    }
}
