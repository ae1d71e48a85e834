// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: the
// pixel store and handle table that every other class of the library works through.
using System;
using System.Collections.Generic;

namespace ObmeRel
{
    /// <summary>
    /// Process-wide table of the integral handles the library hands out (environments, image planes).
    /// Handle 0 means "none".
    /// </summary>
    internal static class HandleTable
    {
        private static readonly Dictionary<long, object> Objects = new Dictionary<long, object>();
        private static long next;

        public static long Add(object item)
        {
            lock (Objects)
            {
                var handle = ++next;
                Objects[handle] = item;
                return handle;
            }
        }

        public static T Get<T>(long handle) where T : class
        {
            lock (Objects)
            {
                return Objects.TryGetValue(handle, out var item) ? item as T : null;
            }
        }

        public static void Remove(long handle)
        {
            lock (Objects)
            {
                Objects.Remove(handle);
            }
        }
    }

    /// <summary>
    /// The pixels of one image: an 8-bit mono plane and three 8-bit colour planes of the same size,
    /// with the image's calibration. Several CamImage objects may share one store.
    ///
    /// Pixel coordinates have x to the right and y up: pixel (x, y) has its centre at the integer
    /// point (x, y), and y = 0 is the bottom row. Planes are stored row-major from the top row down
    /// (the order of a Bitmap or an OpenCV Mat), so pixel (x, y) is at index (Height - 1 - y) * Width + x.
    /// World ("mm") coordinates are the pixel coordinates mapped by PixelToMM, a 3x3 homogeneous
    /// matrix; MMToPixel is its inverse. Both are the identity until the image is calibrated.
    /// </summary>
    internal sealed class ImageStore
    {
        public ImageStore(int width, int height)
        {
            Width = width;
            Height = height;
            Mono = new ImagePlane(this, new byte[width * height]);
            Red = new ImagePlane(this, new byte[width * height]);
            Green = new ImagePlane(this, new byte[width * height]);
            Blue = new ImagePlane(this, new byte[width * height]);
            PixelToMM = Identity();
            MMToPixel = Identity();
            XPixelSize = 1;
            YPixelSize = 1;
        }

        public int Width { get; }

        public int Height { get; }

        public ImagePlane Mono { get; }

        public ImagePlane Red { get; }

        public ImagePlane Green { get; }

        public ImagePlane Blue { get; }

        public double[,] PixelToMM { get; private set; }

        public double[,] MMToPixel { get; private set; }

        public double XPixelSize { get; private set; }

        public double YPixelSize { get; private set; }

        /// <summary>Sets the pixel-to-world calibration; the inverse and the pixel size follow from it.</summary>
        public void SetCalibration(double[,] pixelToMM)
        {
            PixelToMM = (double[,])pixelToMM.Clone();
            MMToPixel = Invert(pixelToMM);
            // World length of one pixel step along x and along y.
            XPixelSize = Math.Sqrt(pixelToMM[0, 0] * pixelToMM[0, 0] + pixelToMM[1, 0] * pixelToMM[1, 0]);
            YPixelSize = Math.Sqrt(pixelToMM[0, 1] * pixelToMM[0, 1] + pixelToMM[1, 1] * pixelToMM[1, 1]);
        }

        public void PixelToWorld(double px, double py, out double wx, out double wy) => Apply(PixelToMM, px, py, out wx, out wy);

        public void WorldToPixel(double wx, double wy, out double px, out double py) => Apply(MMToPixel, wx, wy, out px, out py);

        public static void Apply(double[,] m, double x, double y, out double outX, out double outY)
        {
            var w = m[2, 0] * x + m[2, 1] * y + m[2, 2];
            if (w == 0) w = 1;
            outX = (m[0, 0] * x + m[0, 1] * y + m[0, 2]) / w;
            outY = (m[1, 0] * x + m[1, 1] * y + m[1, 2]) / w;
        }

        public static double[,] Identity() => new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

        public static double[,] Invert(double[,] m)
        {
            var a = m[0, 0]; var b = m[0, 1]; var c = m[0, 2];
            var d = m[1, 0]; var e = m[1, 1]; var f = m[1, 2];
            var g = m[2, 0]; var h = m[2, 1]; var i = m[2, 2];
            var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("Calibration matrix is singular");
            return new double[,]
            {
                { (e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det },
                { (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det },
                { (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det },
            };
        }
    }

    /// <summary>One 8-bit plane of an ImageStore, reached through its handle.</summary>
    internal sealed class ImagePlane
    {
        public ImagePlane(ImageStore store, byte[] pixels)
        {
            Store = store;
            Pixels = pixels;
            Handle = HandleTable.Add(this);
        }

        public ImageStore Store { get; }

        public long Handle { get; }

        /// <summary>Row-major, top row first (see ImageStore).</summary>
        public byte[] Pixels { get; }

        public int Width => Store.Width;

        public int Height => Store.Height;

        public bool Contains(int x, int y) => x >= 0 && y >= 0 && x < Store.Width && y < Store.Height;

        public int IndexOf(int x, int y) => (Store.Height - 1 - y) * Store.Width + x;

        /// <summary>The pixel at (x, y) in pixel coordinates (y up); 0 outside the image.</summary>
        public byte Get(int x, int y) => Contains(x, y) ? Pixels[IndexOf(x, y)] : (byte)0;

        public void Set(int x, int y, byte value)
        {
            if (Contains(x, y)) Pixels[IndexOf(x, y)] = value;
        }

        /// <summary>Bilinear sample at a real-valued pixel position (y up); 0 outside the image.</summary>
        public double Sample(double x, double y)
        {
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            return (1 - fx) * (1 - fy) * Get(x0, y0) + fx * (1 - fy) * Get(x0 + 1, y0)
                 + (1 - fx) * fy * Get(x0, y0 + 1) + fx * fy * Get(x0 + 1, y0 + 1);
        }

        public static ImagePlane FromHandle(long handle)
        {
            return HandleTable.Get<ImagePlane>(handle)
                ?? throw new ArgumentException("Unknown image handle " + handle, nameof(handle));
        }
    }
}
