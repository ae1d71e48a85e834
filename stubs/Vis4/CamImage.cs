// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: the image buffer.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>
    /// An image: an 8-bit mono plane and R, G, B planes reached by their handles, with the
    /// calibration between pixel and world units. Images created with another image's handle share
    /// its pixels and calibration.
    /// </summary>
    public class CamImage : IDisposable
    {
        /// <summary>How many undisposed images use each store; the last one frees its handles.</summary>
        private static readonly Dictionary<ImageStore, int> Users = new Dictionary<ImageStore, int>();

        private readonly ImageStore store;
        private bool disposed;

        public enum ConvType
        {
            /// <summary>World rectangle to the pixel rectangle that holds it.</summary>
            vbWinToCam,

            /// <summary>Pixel rectangle to world rectangle.</summary>
            VS_PIXEL_TO_WORLD,
        }

        public enum ImageBufType
        {
            cROW_ALIGN_FOUR,
        }

        public enum ImagePixelSize
        {
            cCOLOR_8_RGB_32,
        }

        /// <summary>
        /// Creates a width x height image, or, when sharedImage is an image handle, another view of
        /// that image (its size wins). The environment, reserved argument, buffer layout and colour
        /// flag change nothing: every image keeps mono and colour planes.
        /// </summary>
        public CamImage(long oVisionEnv, long sharedImage, int reserved, int width, int height,
            ImageBufType bufType, ImagePixelSize pixelSize, int yColor)
        {
            store = sharedImage != 0 ? ImagePlane.FromHandle(sharedImage).Store : new ImageStore(width, height);
            lock (Users)
            {
                Users.TryGetValue(store, out var count);
                Users[store] = count + 1;
            }
        }

        /// <summary>Handle of the mono plane, the one the processing classes work on.</summary>
        public long oCamImage => store.Mono.Handle;

        public long oRedImage => store.Red.Handle;

        public long oGreenImage => store.Green.Handle;

        public long oBlueImage => store.Blue.Handle;

        /// <summary>Fills the mono plane.</summary>
        public void Fill(int value) => FillColor(oCamImage, value);

        /// <summary>Fills the plane with the given handle.</summary>
        public void FillColor(long plane, int value)
        {
            var pixels = ImagePlane.FromHandle(plane).Pixels;
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)value;
        }

        /// <summary>Reads the mono plane under a pixel rectangle; see ReadColorRect.</summary>
        public int ReadRect(vbVsToolRect pixelRect, int bytesPerPixel, ref byte[] buffer)
            => ReadColorRect(oCamImage, pixelRect, bytesPerPixel, ref buffer);

        /// <summary>
        /// Copies the plane under a rectangle in pixel units into a packed buffer, top row first,
        /// Round(dWidth) bytes a row; pixels outside the image read 0. Returns 0, or -1 when the
        /// buffer is too small or bytesPerPixel is not 1 (all planes are 8-bit).
        /// </summary>
        public int ReadColorRect(long plane, vbVsToolRect pixelRect, int bytesPerPixel, ref byte[] buffer)
        {
            var source = ImagePlane.FromHandle(plane);
            if (bytesPerPixel != 1 || buffer.Length < Math.Round(pixelRect.dWidth) * Math.Round(pixelRect.dHeight)) return -1;
            foreach (var (i, x, y) in PixelRegion.Buffer(pixelRect)) buffer[i] = source.Get(x, y);
            return 0;
        }

        /// <summary>Writes the mono plane under a pixel rectangle; see WriteColorRect.</summary>
        public int WriteRect(vbVsToolRect pixelRect, byte[] data) => WriteColorRect(oCamImage, pixelRect, data);

        /// <summary>
        /// Copies a packed buffer laid out as ReadColorRect gives it into the plane under a
        /// rectangle in pixel units; pixels outside the image are dropped. Returns 0, or -1 when
        /// the buffer is too small.
        /// </summary>
        public int WriteColorRect(long plane, vbVsToolRect pixelRect, byte[] data)
        {
            var target = ImagePlane.FromHandle(plane);
            if (data.Length < Math.Round(pixelRect.dWidth) * Math.Round(pixelRect.dHeight)) return -1;
            foreach (var (i, x, y) in PixelRegion.Buffer(pixelRect)) target.Set(x, y, data[i]);
            return 0;
        }

        /// <summary>Maps a pixel point (src[0], src[1]) to world units into dst.</summary>
        public void PixelToMM(double[] src, ref double[] dst) => store.PixelToWorld(src[0], src[1], out dst[0], out dst[1]);

        /// <summary>Maps a world point to pixel units.</summary>
        public void MMToPixel(double[] src, ref double[] dst) => store.WorldToPixel(src[0], src[1], out dst[0], out dst[1]);

        /// <summary>
        /// vbWinToCam: sets pixelRect to the pixels (iX, iY bottom-left, iWidth x iHeight pixels)
        /// that hold worldRect, which may reach outside the image. VS_PIXEL_TO_WORLD: sets
        /// worldRect to the world rectangle covering the pixels of pixelRect.
        /// </summary>
        public void ConvertRect(ConvType how, ref vbVsToolRect worldRect, ref vbVsImRect pixelRect)
        {
            if (how == ConvType.vbWinToCam)
            {
                new RectFrame(worldRect).CornerBounds(store, out var minX, out var minY, out var maxX, out var maxY);
                pixelRect.iX = PixelRegion.Nearest(minX + 0.5);
                pixelRect.iY = PixelRegion.Nearest(minY + 0.5);
                pixelRect.iWidth = PixelRegion.Nearest(maxX - 0.5) - pixelRect.iX + 1;
                pixelRect.iHeight = PixelRegion.Nearest(maxY - 0.5) - pixelRect.iY + 1;
                return;
            }

            double cx = pixelRect.iX + (pixelRect.iWidth - 1) / 2.0, cy = pixelRect.iY + (pixelRect.iHeight - 1) / 2.0;
            store.PixelToWorld(cx, cy, out var wx, out var wy);
            store.PixelToWorld(cx + pixelRect.iWidth / 2.0, cy, out var rx, out var ry);
            store.PixelToWorld(cx, cy + pixelRect.iHeight / 2.0, out var tx, out var ty);
            worldRect.dCenter = new[] { wx, wy };
            worldRect.dWidth = 2 * Math.Sqrt((rx - wx) * (rx - wx) + (ry - wy) * (ry - wy));
            worldRect.dHeight = 2 * Math.Sqrt((tx - wx) * (tx - wx) + (ty - wy) * (ty - wy));
            worldRect.dAngle = Math.Atan2(ry - wy, rx - wx) * 180 / Math.PI;
        }

        /// <summary>Clears the overlay graphics of a tool; the service draws none.</summary>
        public void EraseToolGraphics(long handle)
        {
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (Users)
            {
                if (--Users[store] > 0) return;
                Users.Remove(store);
            }

            foreach (var plane in new[] { store.Mono, store.Red, store.Green, store.Blue }) HandleTable.Remove(plane.Handle);
        }

        /// <summary>Size and calibration of an image, read by Inq.</summary>
        public class CamImageInfo
        {
            private readonly long image;

            public double[,] dPixelToMM;
            public double[,] dMMToPixel;
            public int iBufWidth;
            public int iBufHeight;

            /// <summary>World length of one pixel step along x and along y.</summary>
            public double dXPixelSize;
            public double dYPixelSize;

            public CamImageInfo(long oCamImage)
            {
                image = oCamImage;
            }

            public void Inq()
            {
                var store = ImagePlane.FromHandle(image).Store;
                dPixelToMM = (double[,])store.PixelToMM.Clone();
                dMMToPixel = (double[,])store.MMToPixel.Clone();
                iBufWidth = store.Width;
                iBufHeight = store.Height;
                dXPixelSize = store.XPixelSize;
                dYPixelSize = store.YPixelSize;
            }
        }

        /// <summary>Finds the grey level that splits the pixels in a world rectangle into dark and bright (Otsu).</summary>
        public class AutoThreshold
        {
            public long oCamImage;
            public vbVsToolRect tToolRect;

            /// <summary>[0]: the lowest grey value of the bright class.</summary>
            public int[] iThresholds = new int[1];

            /// <summary>Returns 0, or -1 when the rectangle holds no pixel of the image.</summary>
            public int DoIt()
            {
                var plane = ImagePlane.FromHandle(oCamImage);
                var values = PixelRegion.Inside(plane.Store, tToolRect).Select(p => plane.Get(p.x, p.y)).ToArray();
                if (values.Length == 0) return -1;
                using (var src = Mat.FromPixelData(1, values.Length, MatType.CV_8UC1, values))
                using (var dst = new Mat())
                {
                    // OpenCV's value is the highest grey of the dark class.
                    var otsu = Cv2.Threshold(src, dst, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
                    iThresholds[0] = Math.Min(255, (int)otsu + 1);
                }

                return 0;
            }
        }
    }
}
