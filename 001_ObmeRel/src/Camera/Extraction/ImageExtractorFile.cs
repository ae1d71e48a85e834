using System.Drawing;

namespace ObmeRel.Camera.Extraction
{
    /// <summary>
    /// Extracts a file from the system (as it's faster than using the camera).
    /// </summary>
    internal class ImageExtractorFile : IImageExtractor
    {
        /// <summary>
        /// Filename that we will extract.
        /// </summary>
        private readonly string fileName;

        /// <summary>
        /// Wrapped within IImageExtractor.
        /// </summary>
        public CameraDevice Camera { get; private set; }

        /// <summary>
        /// Creates a new Image Extractor from a specified filename.
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="file"></param>
        public ImageExtractorFile(CameraDevice camera, string file)
        {
            // The file is not read until GetBitmap, so a missing or bad path only fails at that
            // point.
            this.Camera = camera;
            this.fileName = file;
        }

        /// <summary>
        /// Gets the extracted bitmap.
        /// </summary>
        /// <returns></returns>
        public Bitmap GetBitmap()
        {
            // Image.FromFile keeps the file open while the image exists. The as-cast gives null if
            // the loaded image is not a Bitmap.
            return (Image.FromFile(this.fileName) as Bitmap);
        }
    }
}
