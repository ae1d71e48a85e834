/*
 * Represents one image of a DirectShow camera and hands the pixel work to its
 * DirectShowCameraDevice. Acquiring has the device split a new frame into planes. Each Update
 * method then has the device copy those planes into either the CamImage buffer or the Mat.
 */
using ObmeRel.Camera;
using ObmeRel.Camera.Providers;
using ObmeRel.DirectShowProvider;
using ObmeRel.System;
using Ralvenia.DirectShow;
using ObmeRel;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace ObmeRel.DirectShowProvider
{
    internal class DirectShowCameraImage : VisionCameraImage
    {
        /// <summary>
        /// The device whose planes fill this image's buffers.
        /// </summary>
        private readonly DirectShowCameraDevice dsCameraDevice;

        /// <summary>
        /// Both CamImages wrap the shared buffer handle at the camera's resolution; the Mat holds the
        /// three-channel frame.
        /// </summary>
        internal DirectShowCameraImage(VisionSystem visionSystem, CameraDevice camera, Vis4Handles vis4Handles, long sharedImageBuffer, DirectShowCameraDevice dsCameraDevice, int cameraNumber)
            : base(visionSystem)
        {
            Camera = camera;
            this.dsCameraDevice = dsCameraDevice;
            var width = camera.Information.FrameWidth;
            var height = camera.Information.FrameHeight;
            ImageHandle = new CamImage(vis4Handles.VisionEnvironment.oVisionEnv, sharedImageBuffer, 0, width, height,
                CamImage.ImageBufType.cROW_ALIGN_FOUR, CamImage.ImagePixelSize.cCOLOR_8_RGB_32, -1);
            ThresholdBufferImage = new CamImage(vis4Handles.VisionEnvironment.oVisionEnv, sharedImageBuffer, 0, width, height,
                CamImage.ImageBufType.cROW_ALIGN_FOUR, CamImage.ImagePixelSize.cCOLOR_8_RGB_32, -1);
            ImageHandleMat = new Mat(height, width, DepthType.Cv8U, 3);
        }

        /// <summary>
        /// Base acquisition runs first, then the device splits the newly grabbed frame.
        /// </summary>
        protected override void AcquireImageInternal()
        {
            base.AcquireImageInternal();
            this.dsCameraDevice.AcquireImage();
        }

        protected override void UpdateVis4BufferInternal()
        {
            var handle = this.ImageHandle;
            // Fills the CamImage buffer; ThresholdBufferImage is not written here.
            this.dsCameraDevice.CopyImage(handle);
        }

        protected override void UpdateMatBufferInternal()
        {
            var handle = this.ImageHandleMat;
            // Fills the three-channel Mat from the same planes.
            this.dsCameraDevice.CopyImage(handle);
        }
    }
}
