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
            // OpenCV decodes the file (under Mono, System.Drawing's JPEG codec fails once OpenCV's
            // native library is loaded); the bitmap is built from its BMP encoding.
            using (var mat = Emgu.CV.CvInvoke.Imread(this.fileName, Emgu.CV.CvEnum.ImreadModes.Color))
            using (var bmp = new Emgu.CV.Util.VectorOfByte())
            {
                Emgu.CV.CvInvoke.Imencode(".bmp", mat, bmp);
                return new Bitmap(new global::System.IO.MemoryStream(bmp.ToArray()));
            }
        }
    }
}
