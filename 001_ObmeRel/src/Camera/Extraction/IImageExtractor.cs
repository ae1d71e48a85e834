using System.Drawing;

namespace ObmeRel.Camera.Extraction
{
    /// <summary>
    /// Interface that provides methods for extracting an image for a Vision Tool.
    /// </summary>
    public interface IImageExtractor
    {
        /// <summary>
        /// Camera made the images main method. Mostly used for extraction plugins to verify a camera was supported.
        /// 
        /// Image extractors should also call reset on the Camera wrapper alongside this function before creating images.
        /// </summary>
        CameraDevice Camera { get; }

        /// <summary>
        /// Gets the bitmap for the specified camera.
        /// </summary>
        /// <returns></returns>
        Bitmap GetBitmap();
    }
}
