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

        /// <summary>
        /// The image pixels whose centres, mapped to world, lie inside a world rectangle rotated by
        /// dAngle degrees (left and bottom edges included, right and top edges not).
        /// </summary>
        public static IEnumerable<(int x, int y)> Inside(ImageStore store, vbVsToolRect rect)
        {
            var frame = new RectFrame(rect);
            if (!frame.PixelBounds(store, 0, out var x0, out var y0, out var x1, out var y1)) yield break;
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    store.PixelToWorld(x, y, out var wx, out var wy);
                    if (frame.Contains(wx, wy)) yield return (x, y);
                }
            }
        }
    }
}
