using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Emgu.CV;

namespace ObmeRel.Camera.Extraction
{
    /// <summary>
    /// Used to extract an image from a 'Mat'.
    /// </summary>
    internal class ImageExtractorMat : IImageExtractor
    {
        /// <summary>
        /// Wrapped mat object.
        /// </summary>
        private readonly Mat mat;
        
        /// <summary>
        /// VsImage that contains the threshold to grab an edge.
        /// </summary>
        private readonly VisionCameraImage image;

        /// <summary>
        /// Camera supported by images.
        /// </summary>
        public CameraDevice Camera => this.image.Camera;

        /// <summary>
        /// Creates a new image extractor from a 'Mat'.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="mat"></param>
        public ImageExtractorMat(VisionCameraImage image, Mat mat)
        {
            this.image = image;
            this.mat = mat;
        }

        /// <summary>
        /// Extracts the bitmap from the mat.
        /// </summary>
        /// <returns></returns>
        public Bitmap GetBitmap()
        {
            // Create our bitmap image based on the size of the mat. //
            var bm = new Bitmap(this.mat.Width, this.mat.Height, PixelFormat.Format8bppIndexed);
            // Rows in the locked bitmap are padded to the stride, which is a multiple of 4. For
            // example, a width of 10 gives a stride of 12, so rows are copied one at a time rather
            // than in a single block.
            var bmData = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.WriteOnly, bm.PixelFormat);
            int stride = bmData.Stride;
            global::System.IntPtr Scan0 = bmData.Scan0;

            // This assumes a single-channel 8-bit Mat with no row padding, so Width times Height
            // bytes cover the whole image.
            var values = new byte[this.mat.Width * this.mat.Height];
            Marshal.Copy(this.mat.DataPointer, values, 0, values.Length);
            for (int y = 0; y < mat.Height; y++)
            {
                Marshal.Copy(values, y * this.mat.Width, Scan0 + y * stride, this.mat.Width);
            }

            bm.UnlockBits(bmData);
            var pal = bm.Palette;

            // An 8bpp indexed bitmap needs a gray ramp palette so that index i shows as gray level
            // i. Changes to Palette only take effect once the palette is reassigned.
            for (var i = 0; i < 256; i++)
            {
                pal.Entries[i] = Color.FromArgb(i, i, i);
            }

            bm.Palette = pal;

            // The Mat is disposed after the first call, so GetBitmap can be called only once per
            // extractor.
            this.mat.Dispose();
            return (bm);
        }
    }
}
