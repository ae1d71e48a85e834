using System.Drawing;

namespace ObmeRel.Camera.Extraction
{
    /// <summary>
    /// Creates a grayscale image from a camera.
    /// </summary>
    internal class ImageExtractorGrayscale : IImageExtractor
    {
        /// <summary>
        /// Image wrapped for extraction.
        /// </summary>
        private readonly VisionCameraImage image;

        /// <summary>
        /// Used to create a threshold image or not used for grayscale extraction.
        /// </summary>
        public bool ThresholdImage { get; set; }

        /// <summary>
        /// Wrapped camera within image.
        /// </summary>
        public CameraDevice Camera => this.image.Camera;
        
        /// <summary>
        /// Parameters to extract image from within a camera.
        /// </summary>
        private readonly double centerX, centerY, width, height;

        /// <summary>
        /// Creates a new image generator that can extract grayscale images within the camera.
        /// </summary>
        /// <param name="image"></param>
        public ImageExtractorGrayscale(VisionCameraImage image)
        {
            // Extracts the full region of interest, computed with an argument of 0 where the tool
            // previews use 5.
            this.image = image;
            var roi = VisionCameraImage.CalculateFullROI(image, 0);
            this.centerX = roi.dCenter[0];
            this.centerY = roi.dCenter[1];
            this.width = roi.dWidth;
            this.height = roi.dHeight;
        }

        /// <summary>
        /// Creates a new image generator that can extract grayscale images within the camera with custom params.
        /// </summary>
        /// <param name="image"></param>
        public ImageExtractorGrayscale(VisionCameraImage image, double centerX, double centerY, double width, double height)
        {
            // The centre, width and height are taken as given, with no check against the camera
            // image bounds.
            this.image = image;

            this.centerX = centerX;
            this.centerY = centerY;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Extracts an image from the camera within provided params.
        /// </summary>
        /// <returns></returns>
        public Bitmap GetBitmap()
        {
            // The ThresholdImage flag is read on each call, so it can be changed between calls to
            // switch between threshold and plain grayscale output.
            return (this.ThresholdImage
                ? this.image.ExtractGrayscaleThresholdImage(this.centerX, this.centerY, this.width, this.height,
                    out var _, out var _)
                : this.image.ExtractGrayscaleImage(this.centerX, this.centerY, this.width, this.height,
                    out var _, out var _));
        }
    }
}
