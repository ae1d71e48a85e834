// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: camera
// calibration from a target of squares on a square grid.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>
    /// Finds the squares of a calibration target inside tToolRect, puts them on their grid and
    /// sets the image's pixel-to-world calibration (a homography) from their corners. The world
    /// origin is the centre of the square nearest the rectangle centre; world x runs along the grid
    /// axis nearest the image x axis, world y 90 degrees counter-clockwise from it.
    /// </summary>
    public sealed class TargetCalibrate
    {
        private readonly ImagePlane plane;

        public TargetCalibrate(long oCamImage)
        {
            plane = ImagePlane.FromHandle(oCamImage);
            tToolRect.dCenter = new double[2];
        }

        /// <summary>Grey level between squares and background.</summary>
        public int iThreshold = 128;

        /// <summary>Non-zero: squares darker than the background.</summary>
        public int yDarkSquares = 1;

        /// <summary>Smaller regions (pixels) are not squares.</summary>
        public int iMinBlobArea = 50;

        /// <summary>The search area, in the image's current world units.</summary>
        public vbVsToolRect tToolRect;

        /// <summary>Edge length of a square, world units.</summary>
        public double dSquareSize = 10;

        /// <summary>Centre-to-centre distance of neighbouring squares, world units.</summary>
        public double dSquareSpacing = 15;

        /// <summary>Corners farther than this percentage of dSquareSize from the fit are dropped.</summary>
        public double dFilterDistFraction = 20;

        public int yDrawGraphics;

        /// <summary>RMS and largest distance, world units, of the used corners from the fit.</summary>
        public double RMS;

        public double MaxError;

        public int NumCornersFound;

        public int NumCornersUsed;

        /// <summary>
        /// Calibrates; 0 on success, 1 when no square is found, 2 when the squares do not form a
        /// grid of at least two, 3 when fewer than 8 corners fit.
        /// </summary>
        public int SquaresCalibrate()
        {
            RMS = MaxError = 0;
            NumCornersFound = NumCornersUsed = 0;
            var squares = FindSquares();
            if (squares.Count == 0) return 1;

            // Put the squares on the grid, starting at the one nearest the rectangle centre.
            plane.Store.WorldToPixel(tToolRect.dCenter?[0] ?? 0, tToolRect.dCenter?[1] ?? 0, out var rx, out var ry);
            var seed = squares.OrderBy(q => (q.Cx - rx) * (q.Cx - rx) + (q.Cy - ry) * (q.Cy - ry)).First();
            var pitch = Median(squares.Select(q => squares.Where(o => o != q).Select(o => Math.Sqrt((o.Cx - q.Cx) * (o.Cx - q.Cx) + (o.Cy - q.Cy) * (o.Cy - q.Cy))).DefaultIfEmpty(0).Min()));
            var side = seed.Corners[1] - seed.Corners[0];
            var len = Math.Sqrt(side.X * side.X + side.Y * side.Y);
            seed.U = side * (pitch / Math.Max(len, 1e-9));
            seed.V = new Point2d(-seed.U.Y, seed.U.X);
            seed.Indexed = true;
            var queue = new Queue<Square>(new[] { seed });
            var taken = new HashSet<(int, int)> { (0, 0) };
            while (queue.Count > 0)
            {
                var q = queue.Dequeue();
                foreach (var (di, dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    if (taken.Contains((q.I + di, q.J + dj))) continue;
                    var p = new Point2d(q.Cx, q.Cy) + q.U * di + q.V * dj;
                    var next = squares.Where(o => !o.Indexed).OrderBy(o => (o.Cx - p.X) * (o.Cx - p.X) + (o.Cy - p.Y) * (o.Cy - p.Y)).FirstOrDefault();
                    if (next == null || Math.Sqrt((next.Cx - p.X) * (next.Cx - p.X) + (next.Cy - p.Y) * (next.Cy - p.Y)) > 0.3 * pitch) continue;
                    var step = new Point2d(next.Cx - q.Cx, next.Cy - q.Cy);
                    next.U = di != 0 ? step * di : q.U;
                    next.V = dj != 0 ? step * dj : q.V;
                    next.I = q.I + di;
                    next.J = q.J + dj;
                    next.Indexed = true;
                    taken.Add((next.I, next.J));
                    queue.Enqueue(next);
                }
            }

            var grid = squares.Where(q => q.Indexed).ToList();
            if (grid.Count < 2) return 2;

            // World axes: the grid axis nearest image x, and that axis turned +90 degrees.
            var axes = new[] { (seed.U, 1, 0), (seed.V, 0, 1), (seed.U * -1, -1, 0), (seed.V * -1, 0, -1) };
            var x = axes.OrderByDescending(a => a.Item1.X / Math.Sqrt(a.Item1.X * a.Item1.X + a.Item1.Y * a.Item1.Y)).First();
            var (ex, xi, xj) = x;
            var ey = new Point2d(-ex.Y, ex.X);
            int yi = -xj, yj = xi;

            var pixels = new List<Point2d>();
            var world = new List<Point2d>();
            foreach (var q in grid)
            {
                double wx = (q.I * xi + q.J * xj) * dSquareSpacing, wy = (q.I * yi + q.J * yj) * dSquareSpacing;
                foreach (var c in q.Corners)
                {
                    double du = (c.X - q.Cx) * ex.X + (c.Y - q.Cy) * ex.Y, dv = (c.X - q.Cx) * ey.X + (c.Y - q.Cy) * ey.Y;
                    pixels.Add(c);
                    world.Add(new Point2d(wx + Math.Sign(du) * dSquareSize / 2, wy + Math.Sign(dv) * dSquareSize / 2));
                }
            }

            NumCornersFound = pixels.Count;
            var limit = dFilterDistFraction / 100 * dSquareSize;
            var used = Enumerable.Range(0, pixels.Count).ToList();
            double[,] h = null;
            for (var pass = 0; pass < 5; pass++)
            {
                if (used.Count < 8) return 3;
                using (var m = Cv2.FindHomography(used.Select(i => pixels[i]), used.Select(i => world[i])))
                {
                    if (m.Empty()) return 3;
                    h = new double[3, 3];
                    for (var r = 0; r < 3; r++)
                        for (var c = 0; c < 3; c++)
                            h[r, c] = m.At<double>(r, c);
                }

                var kept = used.Where(i => Error(h, pixels[i], world[i]) <= limit).ToList();
                if (kept.Count == used.Count) break;
                used = kept;
            }

            if (used.Count < 8) return 3;
            var errors = used.Select(i => Error(h, pixels[i], world[i])).ToList();
            NumCornersUsed = used.Count;
            RMS = Math.Sqrt(errors.Average(e => e * e));
            MaxError = errors.Max();
            plane.Store.SetCalibration(h);
            return 0;
        }

        private static double Error(double[,] h, Point2d p, Point2d w)
        {
            ImageStore.Apply(h, p.X, p.Y, out var x, out var y);
            return Math.Sqrt((x - w.X) * (x - w.X) + (y - w.Y) * (y - w.Y));
        }

        private static double Median(IEnumerable<double> values)
        {
            var v = values.OrderBy(d => d).ToList();
            return v[v.Count / 2];
        }

        /// <summary>Four-cornered regions of the square colour inside the rectangle, corners refined to sub-pixel.</summary>
        private List<Square> FindSquares()
        {
            var store = plane.Store;
            var frame = new RectFrame(tToolRect);
            var squares = new List<Square>();
            if (!frame.PixelBounds(store, 0, out var x0, out var y0, out var x1, out var y1)) return squares;
            int w = x1 - x0 + 1, h = y1 - y0 + 1, top = store.Height - 1 - y1;
            var bin = new byte[w * h];
            for (var py = y0; py <= y1; py++)
            {
                for (var px = x0; px <= x1; px++)
                {
                    store.PixelToWorld(px, py, out var wx, out var wy);
                    var dark = plane.Get(px, py) < iThreshold;
                    if (frame.Contains(wx, wy) && dark == (yDarkSquares != 0)) bin[(y1 - py) * w + px - x0] = 255;
                }
            }

            using (var mask = new Mat(h, w, MatType.CV_8UC1))
            {
                mask.SetArray(bin);
                Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxNone);
                foreach (var contour in contours)
                {
                    var box = Cv2.BoundingRect(contour);
                    if (Cv2.ContourArea(contour) < Math.Max(iMinBlobArea, 4) || box.X == 0 || box.Y == 0 || box.Right >= w || box.Bottom >= h) continue;
                    var quad = Cv2.ApproxPolyDP(contour, 0.04 * Cv2.ArcLength(contour, true), true);
                    if (quad.Length != 4 || !Cv2.IsContourConvex(quad)) continue;
                    var corners = Corners(quad.Select(p => new Point2d(p.X + x0, store.Height - 1 - (p.Y + top))).ToArray());
                    if (corners != null) squares.Add(new Square { Corners = corners, Cx = corners.Average(p => p.X), Cy = corners.Average(p => p.Y) });
                }
            }

            return squares;
        }

        /// <summary>
        /// Sub-pixel corners of a rough quadrilateral (pixel coordinates, y up): the mid-grey
        /// crossings across each side are fitted with lines, opposite sides sharing one direction,
        /// and neighbouring lines crossed.
        /// </summary>
        private Point2d[] Corners(Point2d[] quad)
        {
            var sides = new List<Point2d>[4];
            for (var k = 0; k < 4; k++)
            {
                Point2d a = quad[k], b = quad[(k + 1) % 4], d = b - a;
                var len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                if (len < 4) return null;
                d *= 1 / len;
                sides[k] = new List<Point2d>();
                for (var s = 0.1 * len; s <= 0.9 * len; s++)
                {
                    var p = a + d * s;
                    var g = Enumerable.Range(0, 9).Select(j => plane.Sample(p.X - (j - 4) * d.Y, p.Y + (j - 4) * d.X)).ToArray();
                    var mid = (g[0] + g[8]) / 2;
                    if (Math.Abs(g[8] - g[0]) < 10) continue;
                    var j0 = Enumerable.Range(0, 8).Where(j => (g[j] - mid) * (g[j + 1] - mid) <= 0 && g[j] != g[j + 1]).OrderBy(j => Math.Abs(j - 3.5)).DefaultIfEmpty(-1).First();
                    if (j0 < 0) continue;
                    var at = j0 + (mid - g[j0]) / (g[j0 + 1] - g[j0]) - 4;
                    sides[k].Add(new Point2d(p.X - at * d.Y, p.Y + at * d.X));
                }

                if (sides[k].Count < 2) return null;
            }

            var lines = new (Point2d P, Point2d D)[4];
            for (var k = 0; k < 2; k++)
            {
                double sxx = 0, syy = 0, sxy = 0;
                foreach (var pts in new[] { sides[k], sides[k + 2] })
                {
                    var c = new Point2d(pts.Average(q => q.X), pts.Average(q => q.Y));
                    sxx += pts.Sum(q => (q.X - c.X) * (q.X - c.X));
                    syy += pts.Sum(q => (q.Y - c.Y) * (q.Y - c.Y));
                    sxy += pts.Sum(q => (q.X - c.X) * (q.Y - c.Y));
                }

                var t = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                foreach (var i in new[] { k, k + 2 })
                    lines[i] = (new Point2d(sides[i].Average(q => q.X), sides[i].Average(q => q.Y)), new Point2d(Math.Cos(t), Math.Sin(t)));
            }

            var corners = new Point2d[4];
            for (var k = 0; k < 4; k++)
            {
                var (p1, d1) = lines[(k + 3) % 4];
                var (p2, d2) = lines[k];
                var den = d1.X * d2.Y - d1.Y * d2.X;
                if (Math.Abs(den) < 0.1) return null;
                var s = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / den;
                corners[k] = p1 + d1 * s;
            }

            return corners;
        }

        /// <summary>A found square: corners and centre in pixel coordinates (y up), grid place and local axes.</summary>
        private sealed class Square
        {
            public Point2d[] Corners;
            public double Cx, Cy;
            public Point2d U, V;
            public int I, J;
            public bool Indexed;
        }
    }
}
