/*
 * Turns frames from a DirectShow camera handle into the images the vision system works with, and
 * exposes the camera's settings as CameraProperty values. Acquiring a frame splits its interleaved
 * three-byte pixels into separate red, green, blue and grayscale planes held in fields. Both
 * CopyImage overloads then write those same planes out: one into a CamImage's colour and gray
 * buffers, the other merged into an OpenCV Mat. A flag ties these steps together, so a frame is
 * split once however many copies follow, until the next AcquireImage. Each camera setting is wired
 * to delegates that read or write the live device property, looked up by name.
 */
using System;
using System.Linq;
using ObmeRel.Camera;
using ObmeRel.Camera.Providers;
using ObmeRel.System;
using Ralvenia.DirectShow;
using ObmeRel;
using Emgu.CV;
using Emgu.CV.Util;
using Emgu.CV.CvEnum;

namespace ObmeRel.DirectShowProvider
{
    public class DirectShowCameraDevice : CameraDevice
    {
        private readonly Vis4Handles vis4Handles;
        private readonly VisionSystem visionSystem;
        /// <summary>
        /// Passed to every image this device creates.
        /// </summary>
        private readonly int cameraNumber;

        /// <summary>
        /// Supplies the frame size, the frame bytes and the named properties; set to null in
        /// Dispose, after which property lookups find nothing.
        /// </summary>
        private DSCameraHandle handle;
        private bool isAcquireError;
        /// <summary>
        /// True once the current frame has been split into the planes; only AcquireImage clears it.
        /// </summary>
        private bool chanelsInitialized;
        /// <summary>
        /// Each plane holds one byte per pixel and is width times height long, so a 640x480 frame
        /// gives 307,200 bytes per plane.
        /// </summary>
        private byte[] redComponent;
        private byte[] greenComponent;
        private byte[] blueComponent;
        private byte[] grayscaleImage;

        public DirectShowCameraDevice(Vis4Handles vis4Handles, VisionSystem visionSystem, CameraInformation cameraInformation, DSCameraHandle handle, int cameraNumber)
            : base(visionSystem, cameraInformation)
        {
            this.vis4Handles = vis4Handles;
            this.visionSystem = visionSystem;
            this.handle = handle;
            // The device always fills red, green and blue planes, so it reports itself as colour.
            IsColor = true;
            this.cameraNumber = cameraNumber;
            // Properties are wired to the handle before the first image is created.
            InitializePropertyValues();
            // The returned image is not kept here because AddImage has already stored it.
            CreateCameraImage();
        }

        public override VisionCameraImage CreateCameraImage()
        {
            // Reuses the primary image's buffer handle, so later images share its buffer; while no
            // primary image exists, 0 is passed.
            var handle = this.PrimaryImage != null ? this.PrimaryImage.ImageHandle.oCamImage : 0;
            var image = new DirectShowCameraImage(visionSystem, this, vis4Handles, handle, this, cameraNumber);
            AddImage(image);
            return image;
        }

        public void CopyImage(CamImage vsCamI)
        {
            vbVsToolRect area;
            area = default(vbVsToolRect);
            area.dCenter = new double[2];
            // The halving is integer division done before conversion to double, so a
            // 641-pixel-wide frame gets a centre of 320, not 320.5.
            area.dCenter[0] = this.handle.FrameWidth / 2;
            area.dCenter[1] = this.handle.FrameHeight / 2;
            area.dAngle = 0;
            area.dWidth = this.handle.FrameWidth;
            area.dHeight = this.handle.FrameHeight;
            // Splits the frame only if AcquireImage has not already done so for this frame.
            InitializeChanels();
            // Each colour plane goes to its matching colour buffer and the averaged gray plane to
            // the main buffer, all over the same full-frame rectangle.
            vsCamI.WriteColorRect(vsCamI.oRedImage, area, redComponent);
            vsCamI.WriteColorRect(vsCamI.oGreenImage, area, greenComponent);
            vsCamI.WriteColorRect(vsCamI.oBlueImage, area, blueComponent);
            vsCamI.WriteRect(area, grayscaleImage);
        }

        /// <summary>
        /// Grabs the handle's next frame into the channel planes that CopyImage writes into an image.
        /// </summary>
        public void AcquireImage()
        {
            chanelsInitialized = false;
            InitializeChanels();
        }

        /// <summary>
        /// Writes the current frame into mat as three 8-bit channels. mat must be at least
        /// FrameWidth by FrameHeight, because each plane's full length is copied into a Mat of
        /// mat's size.
        /// </summary>
        public void CopyImage(Mat mat)
        {
            InitializeChanels();
            Mat redMat = null;
            Mat greenMat = null;
            Mat blueMat = null;

            try
            {
                redMat = new Mat(mat.Height, mat.Width, DepthType.Cv8U, 1);
                greenMat = new Mat(mat.Height, mat.Width, DepthType.Cv8U, 1);
                blueMat = new Mat(mat.Height, mat.Width, DepthType.Cv8U, 1);
                global::System.Runtime.InteropServices.Marshal.Copy(redComponent, 0, redMat.DataPointer, redComponent.Length);
                global::System.Runtime.InteropServices.Marshal.Copy(greenComponent, 0, greenMat.DataPointer, greenComponent.Length);
                global::System.Runtime.InteropServices.Marshal.Copy(blueComponent, 0, blueMat.DataPointer, blueComponent.Length);
                // Channels are merged blue, green, red, matching OpenCV's usual BGR channel order.
                using (VectorOfMat vectorMat = new VectorOfMat(new Mat[] { blueMat, greenMat, redMat }))
                {
                    CvInvoke.Merge(vectorMat, mat);
                }
            }
            finally
            {
                // The temporary planes are released even if copying or merging throws.
                redMat?.Dispose();
                greenMat?.Dispose();
                blueMat?.Dispose();
            }
        }

        /// <summary>
        /// Nulling the handle makes a second call skip Close and Dispose, and later property reads
        /// return zeros.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.handle?.Close();
            this.handle?.Dispose();
            this.handle = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Splits the current frame into the channel planes once per frame; the flag makes later
        /// calls return without re-reading the frame until AcquireImage clears it.
        /// </summary>
        private void InitializeChanels()
        {
            if (chanelsInitialized)
            {
                return;
            }

            var frameImage = this.handle.FrameImage;
            // Pixel count of the frame, used to size the planes.
            int imageSize = this.handle.FrameWidth * this.handle.FrameHeight;
            // All four planes are reallocated together, keyed on the red plane's length, so they
            // always stay the same size.
            if (redComponent == null || redComponent.Length != imageSize)
            {
                redComponent = new byte[imageSize];
                greenComponent = new byte[imageSize];
                blueComponent = new byte[imageSize];
                grayscaleImage = new byte[imageSize];
            }

            Int32 i = 0;
            // j steps three bytes per pixel while i counts pixels; a 640x480 frame of 921,600
            // bytes yields 307,200 pixels.
            for (Int32 j = 0; j < frameImage.Length; j += 3)
            {
                var blue = frameImage[j];
                var green = frameImage[j + 1];
                var red = frameImage[j + 2];
                // The first byte goes to the blue plane and the third to the red plane.
                redComponent[i] = red;
                greenComponent[i] = green;
                blueComponent[i] = blue;
                // Gray is the plain average, truncated by the cast: (10 + 20 + 31) / 3.0 = 20.33
                // becomes 20.
                var grayscale = (red + green + blue) / 3.0;
                grayscaleImage[i] = (byte)grayscale;
                i++;
            }

            this.chanelsInitialized = true;
        }

        /// <summary>
        /// Ties each of the twelve base-class camera properties to the device property of the
        /// matching name.
        /// </summary>
        private void InitializePropertyValues()
        {
            InitializeProperty(Gain, DsPropertyList.Gain);
            InitializeProperty(Exposure, DsPropertyList.Exposure);
            InitializeProperty(Brightness, DsPropertyList.Brightness);
            InitializeProperty(Contrast, DsPropertyList.Contrast);
            InitializeProperty(Hue, DsPropertyList.Hue);
            InitializeProperty(Saturation, DsPropertyList.Saturation);
            InitializeProperty(Sharpness, DsPropertyList.Sharpness);
            InitializeProperty(Gamma, DsPropertyList.Gamma);
            InitializeProperty(WhiteBalance, DsPropertyList.WhiteBalance);
            InitializeProperty(BacklightCompensation, DsPropertyList.BacklightCompensation);
            InitializeProperty(PixelClock, DsPropertyList.PixelClock);
            InitializeProperty(ColorEnable, DsPropertyList.ColorEnable);
        }

        /// <summary>
        /// The four delegates query the device on every call rather than caching; only Minimum,
        /// Maximum, CanAuto and IsAuto are captured once, at the end.
        /// </summary>
        private void InitializeProperty(CameraProperty<int> property, DsPropertyList propertyIdentifier)
        {
            Func<int> readValue = new Func<int>(() =>
            {
                int result;
                int minValue;
                int maxValue;
                bool canAuto;
                bool isAuto;
                ReadProperty(propertyIdentifier, out result, out minValue, out maxValue, out canAuto, out isAuto);
                return result;
            });

            Action<int> writeValue = new Action<int>((value) =>
            {
                int currentValue;
                int minValue;
                int maxValue;
                bool canAuto;
                bool isAuto;
                ReadProperty(propertyIdentifier, out currentValue, out minValue, out maxValue, out canAuto, out isAuto);
                // Writes only when the device value differs, so setting the current value sends
                // nothing to the camera.
                if (currentValue != value)
                {
                    SetProperty(propertyIdentifier, value);
                }
            });

            Func<bool> readAutoValue = new Func<bool>(() =>
            {
                bool isAuto;
                int value;
                int minValue;
                int maxValue;
                bool canAuto;
                ReadProperty(propertyIdentifier, out value, out minValue, out maxValue, out canAuto, out isAuto);
                return isAuto;
            });

            Action<bool> writeAutoValue = new Action<bool>((value) =>
            {
                bool isAuto;
                int currentValue;
                int minValue;
                int maxValue;
                bool canAuto;
                ReadProperty(propertyIdentifier, out currentValue, out minValue, out maxValue, out canAuto, out isAuto);
                // Auto mode is switched only when it differs from the requested state.
                if (isAuto != value)
                {
                    SetAuto(propertyIdentifier, value);
                }
            });

            property.ReadValue = readValue;
            property.WriteValue = writeValue;

            property.ReadAutoValue = readAutoValue;
            property.WriteAutoValue = writeAutoValue;

            int minimum;
            int maximum;
            bool canAuto1;
            bool isAuto1;
            int value1;
            // ReadProperty's result is not checked here; a property the handle lacks is recorded
            // with range 0 to 0 and auto off.
            ReadProperty(propertyIdentifier, out value1, out minimum, out maximum, out canAuto1, out isAuto1);
            property.Minimum = minimum;
            property.Maximum = maximum;
            property.CanAuto = canAuto1;
            property.IsAuto = isAuto1;
            property.IsSupported = true;
        }

        /// <summary>
        /// Looks the property up by case-insensitive name, so DsPropertyList.Gain matches a handle
        /// property named "gain". Returns false, with every output zero or false, when the handle
        /// is null or has no such property.
        /// </summary>
        private bool ReadProperty(DsPropertyList property, out int value, out int min, out int max, out bool canAuto, out bool isAuto)
        {
            value = 0;
            min = 0;
            max = 0;
            canAuto = false;
            isAuto = false;
            var prop = handle?.Properties.FirstOrDefault(p => string.Compare(p.Name, property.ToString(), true) == 0);
            var result = false;
            if (prop != null)
            {
                DSCameraPropertyRange rangeProperty = prop as DSCameraPropertyRange;
                if (rangeProperty != null)
                {
                    value = rangeProperty.Value;
                    min = rangeProperty.Min;
                    max = rangeProperty.Max;
                    canAuto = rangeProperty.CanAuto;
                    isAuto = rangeProperty.IsAutoMode();
                    result = true;
                }

                // Boolean properties map to 0 or 1 with range 0 to 1 and leave the auto outputs
                // false.
                Ralvenia.DirectShow.DSCameraPropertyBoolean booleanProperty = prop as Ralvenia.DirectShow.DSCameraPropertyBoolean;
                if (booleanProperty != null)
                {
                    value = booleanProperty.Value ? 1 : 0;
                    min = 0;
                    max = 1;
                    result = true;
                }

                // List properties report the selected index, so a list of four values gives a
                // range of 0 to 3.
                Ralvenia.DirectShow.DSCameraPropertyDoubleList doubleListProperty = prop as Ralvenia.DirectShow.DSCameraPropertyDoubleList;
                if (doubleListProperty != null)
                {
                    value = doubleListProperty.Index;
                    min = 0;
                    max = doubleListProperty.Values.Length - 1;
                    canAuto = doubleListProperty.CanAuto;
                    isAuto = doubleListProperty.IsAutoMode();
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same name lookup as ReadProperty; an unknown name changes nothing.
        /// </summary>
        private void SetProperty(DsPropertyList property, int value)
        {
            var prop = handle?.Properties.FirstOrDefault(p => string.Compare(p.Name, property.ToString(), true) == 0);
            if (prop != null)
            {
                DSCameraPropertyRange rangeProperty = prop as DSCameraPropertyRange;
                if (rangeProperty != null)
                {
                    if (rangeProperty.Value != value)
                    {
                        rangeProperty.Value = value;
                    }
                }

                Ralvenia.DirectShow.DSCameraPropertyBoolean booleanProperty = prop as Ralvenia.DirectShow.DSCameraPropertyBoolean;
                if (booleanProperty != null)
                {
                    // Any nonzero value turns a boolean property on; for example, 5 becomes true.
                    var bv = value != 0;
                    if (booleanProperty.Value != bv)
                    {
                        booleanProperty.Value = bv;
                    }
                }

                Ralvenia.DirectShow.DSCameraPropertyDoubleList doubleListProperty = prop as Ralvenia.DirectShow.DSCameraPropertyDoubleList;
                if (doubleListProperty != null)
                {
                    if (doubleListProperty.Index != value)
                    {
                        doubleListProperty.Index = value;
                    }
                }
            }
        }

        /// <summary>
        /// Switches auto mode on whatever property kind is found by name, without touching its
        /// value.
        /// </summary>
        private void SetAuto(DsPropertyList property, bool value)
        {
            var prop = handle?.Properties.FirstOrDefault(p => string.Compare(p.Name, property.ToString(), true) == 0);
            if (prop != null)
            {
                prop.SetAutoMode(value);
            }
        }
    }
}
