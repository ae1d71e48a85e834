// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: helpers
// shared by its analysis classes (tool rectangles, grey profiles and edges, robust fits).
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>A tool rectangle in world units with its own axes: u along dAngle, v at dAngle + 90.</summary>
    internal sealed class RectFrame
    {
        public RectFrame(vbVsToolRect rect)
        {
            Cx = rect.dCenter?[0] ?? 0;
            Cy = rect.dCenter?[1] ?? 0;
            HalfW = Math.Abs(rect.dWidth) / 2;
            HalfH = Math.Abs(rect.dHeight) / 2;
            Ux = Math.Cos(rect.dAngle * Math.PI / 180);
            Uy = Math.Sin(rect.dAngle * Math.PI / 180);
        }

        public double Cx { get; }

        public double Cy { get; }

        public double HalfW { get; }

        public double HalfH { get; }

        /// <summary>Unit vector of the u axis; v is (-Uy, Ux).</summary>
        public double Ux { get; }

        public double Uy { get; }

        public void ToWorld(double u, double v, out double x, out double y)
        {
            x = Cx + u * Ux - v * Uy;
            y = Cy + u * Uy + v * Ux;
        }

        /// <summary>Whether a world point lies inside; the u and v minimum edges count, the maximum edges do not.</summary>
        public bool Contains(double x, double y)
        {
            double dx = x - Cx, dy = y - Cy, u = dx * Ux + dy * Uy, v = -dx * Uy + dy * Ux, e = 1e-6;
            return u >= -HalfW - e && u < HalfW - e && v >= -HalfH - e && v < HalfH - e;
        }

        /// <summary>Bounds, in pixel coordinates, of the rectangle's corners.</summary>
        public void CornerBounds(ImageStore store, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            for (var i = 0; i < 4; i++)
            {
                ToWorld(i % 3 == 0 ? -HalfW : HalfW, i < 2 ? -HalfH : HalfH, out var wx, out var wy);
                store.WorldToPixel(wx, wy, out var px, out var py);
                minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
                minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
            }
        }

        /// <summary>Pixel bounding box (inclusive, y up) of the rectangle grown by margin pixels, clipped to the image.</summary>
        public bool PixelBounds(ImageStore store, double margin, out int x0, out int y0, out int x1, out int y1)
        {
            CornerBounds(store, out var minX, out var minY, out var maxX, out var maxY);
            x0 = Math.Max(0, (int)Math.Ceiling(minX - margin - 1e-6));
            y0 = Math.Max(0, (int)Math.Ceiling(minY - margin - 1e-6));
            x1 = Math.Min(store.Width - 1, (int)Math.Floor(maxX + margin + 1e-6));
            y1 = Math.Min(store.Height - 1, (int)Math.Floor(maxY + margin + 1e-6));
            return x0 <= x1 && y0 <= y1;
        }
    }

    /// <summary>Grey-level profiles, sub-pixel edges and the fits the edge tools share.</summary>
    internal static class Analysis
    {
        /// <summary>World length of one pixel step.</summary>
        public static double PixelStep(ImageStore store) => Math.Max(1e-9, (store.XPixelSize + store.YPixelSize) / 2);

        /// <summary>n grey values sampled from world point (x, y) onwards in steps of (dx, dy).</summary>
        public static double[] Profile(ImagePlane plane, double x, double y, double dx, double dy, int n)
        {
            var g = new double[Math.Max(n, 0)];
            for (var k = 0; k < g.Length; k++)
            {
                plane.Store.WorldToPixel(x + k * dx, y + k * dy, out var px, out var py);
                g[k] = plane.Sample(px, py);
            }

            return g;
        }

        /// <summary>
        /// Edges of a profile in sample order: position (sub-sample, from a parabola through the
        /// peak of g[k+1] - g[k-1]) and signed contrast, for every peak of at least thresh.
        /// </summary>
        public static List<(double Pos, double Contrast)> Edges(double[] g, double thresh)
        {
            var edges = new List<(double, double)>();
            var d = new double[g.Length];
            for (var k = 1; k < g.Length - 1; k++) d[k] = g[k + 1] - g[k - 1];
            thresh = Math.Max(thresh, 1);
            for (var k = 1; k < g.Length - 1; k++)
            {
                var s = Math.Sign(d[k]);
                var a = s * d[k - 1];
                var b = s * d[k];
                var c = s * d[k + 1];
                if (b < thresh || b < a || b <= c) continue;
                edges.Add((k + Vertex(a, b, c), d[k]));
            }

            return edges;
        }

        /// <summary>
        /// Sigma filter: fit, then drop points farther than max(sigma * RMS, minDist) from the fit
        /// and fit again, at most maxIter times. fit returns the residual function of its fit, or
        /// null when it fails. Returns the points used (null on failure) and their RMS residual.
        /// </summary>
        public static List<Point2d> SigmaFilter(List<Point2d> pts, Func<List<Point2d>, Func<Point2d, double>> fit,
            int minCount, double sigma, double minDist, int maxIter, out double rms)
        {
            rms = 0;
            for (var it = 0; ; it++)
            {
                var res = pts.Count >= minCount ? fit(pts) : null;
                if (res == null) return null;
                rms = Math.Sqrt(pts.Sum(p => res(p) * res(p)) / pts.Count);
                var limit = Math.Max(sigma * rms, minDist);
                if (it >= maxIter) return pts;
                var kept = pts.Where(p => Math.Abs(res(p)) <= limit).ToList();
                if (kept.Count == pts.Count || kept.Count < minCount) return pts;
                pts = kept;
            }
        }

        /// <summary>Solves the n x n system a x = b by Gaussian elimination; null when singular.</summary>
        public static double[] Solve(double[,] a, double[] b)
        {
            var n = b.Length;
            a = (double[,])a.Clone();
            b = (double[])b.Clone();
            for (var c = 0; c < n; c++)
            {
                var p = c;
                for (var r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return null;
                for (var k = 0; k < n; k++) { var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; }
                { var t = b[c]; b[c] = b[p]; b[p] = t; }
                for (var r = 0; r < n; r++)
                {
                    if (r == c) continue;
                    var f = a[r, c] / a[c, c];
                    for (var k = c; k < n; k++) a[r, k] -= f * a[c, k];
                    b[r] -= f * b[c];
                }
            }

            return Enumerable.Range(0, n).Select(i => b[i] / a[i, i]).ToArray();
        }

        /// <summary>Offset (-0.5 to 0.5) of the top of a parabola through three equally spaced values.</summary>
        public static double Vertex(double a, double b, double c)
        {
            var den = a - 2 * b + c;
            return den < 0 ? Math.Max(-0.5, Math.Min(0.5, 0.5 * (a - c) / den)) : 0;
        }

        /// <summary>An angle in degrees brought into (-180, 180].</summary>
        public static double Wrap(double deg)
        {
            deg %= 360;
            return deg > 180 ? deg - 360 : deg <= -180 ? deg + 360 : deg;
        }
    }
}
