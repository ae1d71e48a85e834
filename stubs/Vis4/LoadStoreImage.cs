// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: image files.
using System.IO;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>Loads an image file into an image's planes and saves an image to a file.</summary>
    public class LoadStoreImage
    {
        private static readonly string[] Extensions = { ".bmp", ".png", ".jpg", ".gif" };

        public enum FileType
        {
            cFILE_BMP,
            cFILE_PNG,
            cFILE_JPG,
            cFILE_GIF,
            BMP = cFILE_BMP,
        }

        /// <summary>Format written by SaveImageData; loading goes by the file's content.</summary>
        public FileType eFileType;

        /// <summary>JPEG quality, 0..100.</summary>
        public int quality = 95;

        public string pcFileName;

        /// <summary>
        /// Saves the image holding the given plane: in colour when its mono plane is the mean of
        /// the colour planes (as camera frames and loaded files leave it), otherwise the mono plane
        /// in grey, so that a filter or a layer copied into the mono plane is what gets saved.
        /// Returns 0, or -1 when the image cannot be encoded.
        /// </summary>
        public int SaveImageData(long oCamImage)
        {
            var store = ImagePlane.FromHandle(oCamImage).Store;
            // OpenCV writes GIF from three channels only.
            using (var image = IsColour(store) ? Merge(store.Blue, store.Green, store.Red)
                : eFileType == FileType.cFILE_GIF ? Merge(store.Mono, store.Mono, store.Mono) : Wrap(store.Mono))
            {
                var parameters = eFileType == FileType.cFILE_JPG ? new[] { (int)ImwriteFlags.JpegQuality, quality } : new int[0];
                if (!Cv2.ImEncode(Extensions[(int)eFileType], image, out var bytes, parameters)) return -1;
                File.WriteAllBytes(pcFileName, bytes);
            }

            return 0;
        }

        /// <summary>
        /// Loads the file into the R, G, B planes of the image holding the given plane, and their
        /// mean (truncated, as the camera provider computes it) into the mono plane. Returns 0, or
        /// -1 when the file is no image of the image's size.
        /// </summary>
        public int LoadImageData(long oCamImage)
        {
            var store = ImagePlane.FromHandle(oCamImage).Store;
            using (var bgr = Cv2.ImDecode(File.ReadAllBytes(pcFileName), ImreadModes.Color))
            {
                if (bgr.Empty() || bgr.Width != store.Width || bgr.Height != store.Height) return -1;
                var planes = Cv2.Split(bgr);
                var n = store.Width * store.Height;
                Marshal.Copy(planes[0].Data, store.Blue.Pixels, 0, n);
                Marshal.Copy(planes[1].Data, store.Green.Pixels, 0, n);
                Marshal.Copy(planes[2].Data, store.Red.Pixels, 0, n);
                foreach (var plane in planes) plane.Dispose();
            }

            for (var i = 0; i < store.Mono.Pixels.Length; i++)
                store.Mono.Pixels[i] = (byte)((store.Red.Pixels[i] + store.Green.Pixels[i] + store.Blue.Pixels[i]) / 3);
            return 0;
        }

        private static bool IsColour(ImageStore store)
        {
            for (var i = 0; i < store.Mono.Pixels.Length; i++)
            {
                if ((store.Red.Pixels[i] + store.Green.Pixels[i] + store.Blue.Pixels[i]) / 3 != store.Mono.Pixels[i]) return false;
            }

            return true;
        }

        private static Mat Merge(ImagePlane blue, ImagePlane green, ImagePlane red)
        {
            var bgr = new Mat();
            using (Mat b = Wrap(blue), g = Wrap(green), r = Wrap(red))
            {
                Cv2.Merge(new[] { b, g, r }, bgr);
            }

            return bgr;
        }

        /// <summary>The plane as a Mat over its own pixels (rows top first, as stored).</summary>
        internal static Mat Wrap(ImagePlane plane) => Mat.FromPixelData(plane.Height, plane.Width, MatType.CV_8UC1, plane.Pixels);
    }
}
