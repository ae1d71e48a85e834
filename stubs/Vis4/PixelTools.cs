// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: pixel statistics, filters and 2-D geometry.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>Pixel formats a class may be told to work in.</summary>
    public enum ImageFormat
    {
        /// <summary>32-bit float mono.</summary>
        FLOATMONO32F,
    }

    /// <summary>Minimum, maximum and mean grey of the mono plane in a world rectangle (rotated by dAngle degrees).</summary>
    public class CountPixels : IDisposable
    {
        private readonly long image;

        /// <summary>Both modes measure the same values.</summary>
        public enum Mode
        {
            MODE_SIMPLE_COUNT,
            MODE_CHECK_VALUE,
        }

        [Flags]
        public enum ResultFlags
        {
            SUCCESS = 0,

            /// <summary>The rectangle holds no pixel of the image.</summary>
            EMPTY_REGION = 1,
        }

        public vbVsToolRect tToolRect;
        public Mode eMode;
        public DisplayMode eDisplayMode;
        public ResultFlags iResultFlags;
        public int iMinPixelVal;
        public int iMaxPixelVal;
        public double dMean;

        /// <summary>
        /// The rectangle is kept as given (its dCenter array stays the caller's). The statistics
        /// are computed in double precision whatever the work format; the last flag changes nothing.
        /// </summary>
        public CountPixels(long oCamImage, Mode mode, int imageFormat, vbVsToolRect rect, int yFlag)
        {
            image = oCamImage;
            eMode = mode;
            tToolRect = rect;
        }

        /// <summary>Measures the current pixels; returns the result flags.</summary>
        public int DoIt()
        {
            var plane = ImagePlane.FromHandle(image);
            int count = 0, min = 255, max = 0;
            long sum = 0;
            foreach (var (x, y) in PixelRegion.Inside(plane.Store, tToolRect))
            {
                int value = plane.Get(x, y);
                count++;
                sum += value;
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }

            iResultFlags = count == 0 ? ResultFlags.EMPTY_REGION : ResultFlags.SUCCESS;
            if (count > 0)
            {
                iMinPixelVal = min;
                iMaxPixelVal = max;
                dMean = (double)sum / count;
            }

            return (int)iResultFlags;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Filters the mono plane inside a world rectangle (rotated by dAngle degrees) with a
    /// (2 iKernelRadius + 1)-square kernel and writes the result into the output image, moved by
    /// the offset from the rectangle's centre to dOutCenter.
    /// </summary>
    public class Convolve : IDisposable
    {
        private readonly long input;
        private readonly long output;
        private readonly int maxKernelSize;

        /// <summary>Values as ImageProcess.OperateMode numbers them.</summary>
        public enum FilterType
        {
            /// <summary>Differences along the diagonal from top right to bottom left.</summary>
            CONV_FILTER_EDGE_DL = 1,

            /// <summary>Differences along the diagonal from top left to bottom right.</summary>
            CONV_FILTER_EDGE_DR = 2,

            /// <summary>Differences along the middle row.</summary>
            CONV_FILTER_EDGE_H = 3,

            /// <summary>Differences along the middle column.</summary>
            CONV_FILTER_EDGE_V = 4,
            CONV_FILTER_GAUSSIAN = 5,
            CONV_FILTER_LAPLACIAN = 6,

            /// <summary>Laplacian (3x3) of the Gaussian-smoothed image.</summary>
            CONV_FILTER_LAPLACIAN_GAUSSIAN = 7,

            /// <summary>Mean of the kernel square.</summary>
            CONV_FILTER_LOWPASS = 8,

            /// <summary>Twice the pixel less the mean of the kernel square.</summary>
            CONV_FILTER_SHARPEN = 9,

            /// <summary>Mean of the kernel's middle row.</summary>
            CONV_FILTER_LOWPASS_H = 14,

            /// <summary>Mean of the kernel's middle column.</summary>
            CONV_FILTER_LOWPASS_V = 15,
        }

        [Flags]
        public enum ResultFlags
        {
            SUCCESS = 0,

            /// <summary>Unknown filter, or a kernel radius below 1 or beyond the largest kernel.</summary>
            BAD_PARAMETER = 1,

            /// <summary>The rectangle holds no pixel of the image.</summary>
            EMPTY_REGION = 2,
        }

        public vbVsToolRect tToolRect;
        public double[] dOutCenter;
        public FilterType vbFilterType = FilterType.CONV_FILTER_LOWPASS;
        public int iKernelRadius = 1;
        public DisplayMode eInDisplayMode;
        public DisplayMode eOutDisplayMode;
        public ResultFlags iResultFlags;

        /// <summary>
        /// The rectangle is kept as given (its dCenter array stays the caller's); dOutCenter starts
        /// at its centre. maxKernelSize is the widest kernel allowed, in pixels.
        /// </summary>
        public Convolve(long inImage, int maxKernelSize, vbVsToolRect rect, long outImage)
        {
            input = inImage;
            output = outImage;
            this.maxKernelSize = maxKernelSize;
            tToolRect = rect;
            dOutCenter = new[] { rect.dCenter[0], rect.dCenter[1] };
        }

        /// <summary>Filters once; edge and Laplacian responses are taken as magnitudes. Returns the result flags.</summary>
        public int DoIt()
        {
            var source = ImagePlane.FromHandle(input);
            var target = ImagePlane.FromHandle(output);
            var region = PixelRegion.Inside(source.Store, tToolRect).ToList();
            iResultFlags = iKernelRadius < 1 || 2 * iKernelRadius + 1 > maxKernelSize || !Enum.IsDefined(typeof(FilterType), vbFilterType)
                ? ResultFlags.BAD_PARAMETER
                : region.Count == 0 ? ResultFlags.EMPTY_REGION : ResultFlags.SUCCESS;
            if (iResultFlags != ResultFlags.SUCCESS) return (int)iResultFlags;

            // The window is the region's bounding box in Mat rows (top first); OpenCV reads the
            // pixels around it for the kernel's border.
            int x0 = region.Min(p => p.x), x1 = region.Max(p => p.x);
            int top = source.Height - 1 - region.Max(p => p.y), bottom = source.Height - 1 - region.Min(p => p.y);
            var width = x1 - x0 + 1;
            var filtered = new byte[width * (bottom - top + 1)];
            using (var whole = LoadStoreImage.Wrap(source))
            using (var window = new Mat(whole, new Rect(x0, top, width, bottom - top + 1)))
            using (var result = Filter(window))
            {
                Marshal.Copy(result.Data, filtered, 0, filtered.Length);
            }

            source.Store.WorldToPixel(tToolRect.dCenter[0], tToolRect.dCenter[1], out var inX, out var inY);
            target.Store.WorldToPixel(dOutCenter[0], dOutCenter[1], out var outX, out var outY);
            int dx = (int)Math.Round(outX - inX), dy = (int)Math.Round(outY - inY);
            foreach (var (x, y) in region) target.Set(x + dx, y + dy, filtered[(source.Height - 1 - y - top) * width + x - x0]);
            return (int)iResultFlags;
        }

        public void Dispose()
        {
        }

        /// <summary>The filtered window as a continuous 8-bit Mat.</summary>
        private Mat Filter(Mat window)
        {
            var k = 2 * iKernelRadius + 1;
            var result = new Mat();
            switch (vbFilterType)
            {
                case FilterType.CONV_FILTER_LOWPASS:
                    Cv2.Blur(window, result, new Size(k, k));
                    return result;
                case FilterType.CONV_FILTER_LOWPASS_H:
                    Cv2.Blur(window, result, new Size(k, 1));
                    return result;
                case FilterType.CONV_FILTER_LOWPASS_V:
                    Cv2.Blur(window, result, new Size(1, k));
                    return result;
                case FilterType.CONV_FILTER_GAUSSIAN:
                    Cv2.GaussianBlur(window, result, new Size(k, k), 0);
                    return result;
                case FilterType.CONV_FILTER_SHARPEN:
                    Cv2.Blur(window, result, new Size(k, k));
                    Cv2.AddWeighted(window, 2, result, -1, 0, result);
                    return result;
                case FilterType.CONV_FILTER_LAPLACIAN:
                    Cv2.Laplacian(window, result, MatType.CV_16S, k);
                    break;
                case FilterType.CONV_FILTER_LAPLACIAN_GAUSSIAN:
                    using (var smooth = new Mat())
                    {
                        Cv2.GaussianBlur(window, smooth, new Size(k, k), 0);
                        Cv2.Laplacian(smooth, result, MatType.CV_16S, 3);
                    }

                    break;
                default:
                    using (var kernel = EdgeKernel(k))
                    {
                        Cv2.Filter2D(window, result, MatType.CV_16S, kernel);
                    }

                    break;
            }

            Cv2.ConvertScaleAbs(result, result);
            return result;
        }

        /// <summary>-1 before and +1 after the centre along the filter's line (row, column or diagonal).</summary>
        private Mat EdgeKernel(int k)
        {
            var kernel = new Mat(k, k, MatType.CV_32FC1, Scalar.All(0));
            var r = k / 2;
            for (var i = 1; i <= r; i++)
            {
                var (row, col) = vbFilterType == FilterType.CONV_FILTER_EDGE_H ? (0, i)
                    : vbFilterType == FilterType.CONV_FILTER_EDGE_V ? (i, 0)
                    : vbFilterType == FilterType.CONV_FILTER_EDGE_DR ? (i, i) : (i, -i);
                kernel.Set(r - row, r - col, -1f);
                kernel.Set(r + row, r + col, 1f);
            }

            return kernel;
        }
    }

    /// <summary>2-D geometry on lines given by two points, one a row of a double[2, 2].</summary>
    public class Geometry
    {
        /// <summary>Sets p to where the two lines cross; returns 1, or 0 (p untouched) when they are parallel or a line has coincident points.</summary>
        public int LineLineIntersect(double[,] line1, double[,] line2, ref double[] p)
        {
            double ax = line1[1, 0] - line1[0, 0], ay = line1[1, 1] - line1[0, 1];
            double bx = line2[1, 0] - line2[0, 0], by = line2[1, 1] - line2[0, 1];
            var cross = ax * by - ay * bx;
            if (Math.Abs(cross) <= 1e-12 * Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by))) return 0;
            var t = ((line2[0, 0] - line1[0, 0]) * by - (line2[0, 1] - line1[0, 1]) * bx) / cross;
            p[0] = line1[0, 0] + t * ax;
            p[1] = line1[0, 1] + t * ay;
            return 1;
        }

        /// <summary>Sets foot to the foot of the perpendicular from pt to the line; returns 1, or 0 (foot = the line's first point) when its points coincide.</summary>
        public int PointLine(double[] pt, double[,] line, out double[] foot)
        {
            double ax = line[1, 0] - line[0, 0], ay = line[1, 1] - line[0, 1], length2 = ax * ax + ay * ay;
            var t = length2 == 0 ? 0 : ((pt[0] - line[0, 0]) * ax + (pt[1] - line[0, 1]) * ay) / length2;
            foot = new[] { line[0, 0] + t * ax, line[0, 1] + t * ay };
            return length2 == 0 ? 0 : 1;
        }
    }
}
