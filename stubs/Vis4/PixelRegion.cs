// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: the pixels a rectangle covers.
using System;
using System.Collections.Generic;

namespace ObmeRel
{
    /// <summary>
    /// Maps rectangles onto pixels. A rectangle w wide covers w pixels: one centred on a pixel
    /// span (e.g. centre 4.5, width 10: pixels 0..9) and one centred on a pixel edge
    /// (e.g. centre 5, width 10) give the same pixels, the half-way tie going down.
    /// </summary>
    internal static class PixelRegion
    {
        /// <summary>The pixel whose centre is nearest to v; exactly half-way goes down.</summary>
        public static int Nearest(double v) => (int)Math.Ceiling(v - 0.5 - 1e-6);

        /// <summary>
        /// The pixels of a rectangle in pixel units as a packed Round(dWidth) x Round(dHeight)
        /// buffer holds them, top row (largest y) first: (buffer index, x, y). The pixel may lie
        /// outside the image.
        /// </summary>
        public static IEnumerable<(int i, int x, int y)> Buffer(vbVsToolRect rect)
        {
            int w = (int)Math.Round(rect.dWidth), h = (int)Math.Round(rect.dHeight);
            double a = rect.dAngle * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            for (var row = 0; row < h; row++)
            {
                for (var col = 0; col < w; col++)
                {
                    double u = col - (w - 1) / 2.0, v = (h - 1) / 2.0 - row;
                    yield return (row * w + col, Nearest(rect.dCenter[0] + u * c - v * s), Nearest(rect.dCenter[1] + u * s + v * c));
                }
            }
        }

        /// <summary>Bounds, in pixel coordinates, of the corners of a world rectangle.</summary>
        public static void PixelBounds(ImageStore store, vbVsToolRect rect, out double minX, out double minY, out double maxX, out double maxY)
        {
            double a = rect.dAngle * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            foreach (var (u, v) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                double du = u * rect.dWidth / 2, dv = v * rect.dHeight / 2;
                store.WorldToPixel(rect.dCenter[0] + du * c - dv * s, rect.dCenter[1] + du * s + dv * c, out var px, out var py);
                minX = Math.Min(minX, px);
                minY = Math.Min(minY, py);
                maxX = Math.Max(maxX, px);
                maxY = Math.Max(maxY, py);
            }
        }

        /// <summary>
        /// The image pixels whose centres, mapped to world, lie inside a world rectangle rotated by
        /// dAngle degrees (left and bottom edges included, right and top edges not).
        /// </summary>
        public static IEnumerable<(int x, int y)> Inside(ImageStore store, vbVsToolRect rect)
        {
            PixelBounds(store, rect, out var minX, out var minY, out var maxX, out var maxY);
            double a = rect.dAngle * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            double hw = rect.dWidth / 2, hh = rect.dHeight / 2, e = 1e-6;
            int x0 = Math.Max(0, (int)Math.Floor(minX)), x1 = Math.Min(store.Width - 1, (int)Math.Ceiling(maxX));
            int y0 = Math.Max(0, (int)Math.Floor(minY)), y1 = Math.Min(store.Height - 1, (int)Math.Ceiling(maxY));
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    store.PixelToWorld(x, y, out var wx, out var wy);
                    double dx = wx - rect.dCenter[0], dy = wy - rect.dCenter[1];
                    double u = dx * c + dy * s, v = dy * c - dx * s;
                    if (u >= -hw - e && u < hw - e && v >= -hh - e && v < hh - e) yield return (x, y);
                }
            }
        }
    }
}
