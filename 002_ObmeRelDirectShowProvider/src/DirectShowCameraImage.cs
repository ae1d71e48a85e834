using ObmeRel.Camera;
using ObmeRel.Camera.Providers;
using ObmeRel.DirectShowProvider;
using ObmeRel.System;
using Ralvenia.DirectShow;
using ObmeRel;

namespace ObmeRel.DirectShowProvider
{
    internal class DirectShowCameraImage : VisionCameraImage
    {
        private readonly DirectShowCameraDevice dsCameraDevice;

        /// <summary>
        /// The base acquire runs first, then the device grabs its frame.
        /// </summary>
        protected override void AcquireImageInternal()
        {
            base.AcquireImageInternal();
            this.dsCameraDevice.AcquireImage();
        }

        /// <summary>
        /// Refreshes the image buffer from the device's current frame.
        /// </summary>
        protected override void UpdateVis4BufferInternal()
        {
            var handle = this.ImageHandle;
            this.dsCameraDevice.CopyImage(handle);
        }

        protected override void UpdateMatBufferInternal()
        {
            var handle = this.ImageHandleMat;
            this.dsCameraDevice.CopyImage(handle);
        }
    }
}
