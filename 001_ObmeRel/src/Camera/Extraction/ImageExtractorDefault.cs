using System.Drawing;

namespace ObmeRel.Camera.Extraction
{
    /// <summary>
    /// Creates a default image from a camera.
    /// </summary>
    internal class ImageExtractorDefault : IImageExtractor
    {
        /// <summary>
        /// Image wrapped for extraction.
        /// </summary>
        private readonly VisionCameraImage image;
        
        /// <summary>
        /// Wrapped camera within image.
        /// </summary>
        public CameraDevice Camera => this.image.Camera;
        
        /// <summary>
        /// Parameters to extract image from within a camera.
        /// </summary>
        private readonly double centerX, centerY, width, height;

        /// <summary>
        /// Creates a new image generator that can extract color images within the camera.
        /// </summary>
        /// <param name="image"></param>
        public ImageExtractorDefault(VisionCameraImage image, bool forceGrayscale = false)
        {
            // Uses the full region of interest, computed with an argument of 0. Passing
            // forceGrayscale set to true gives grayscale output even from colour cameras.
            this.image = image;
            var roi = VisionCameraImage.CalculateFullROI(image, 0);
            this.centerX = roi.dCenter[0];
            this.centerY = roi.dCenter[1];
            this.width = roi.dWidth;
            this.height = roi.dHeight;
            this.forceGrayscale = forceGrayscale;
        }

        private bool forceGrayscale;

        /// <summary>
        /// Extracts an image from the camera within provided params.
        /// </summary>
        /// <returns></returns>
        public Bitmap GetBitmap()
        {
            // A colour image is returned only when the camera is colour and grayscale is not
            // forced. Every other case gives grayscale.
            return (this.Camera.IsColor && !this.forceGrayscale
                ? this.image.ExtractColorImage(this.centerX, this.centerY, this.width, this.height,
                    out var _, out var _) 
                : this.image.ExtractGrayscaleImage(this.centerX, this.centerY, this.width, this.height,
                    out var _, out var _));
        }
    }
}
