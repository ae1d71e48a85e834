// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: blob
// analysis (connected regions and their holes) inside a tool rectangle.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>
    /// Thresholds the pixels inside tToolRect (world units), labels the objects (8-connected) and
    /// their holes (4-connected background enclosed by an object) and walks them with a cursor.
    /// Every object, also one lying in another's hole, is a top-level blob; its holes are its
    /// children. Blobs are listed from the top of the image down. Features are in world units.
    /// </summary>
    public sealed class Connectivity : IDisposable
    {
        private readonly ImagePlane plane;
        private readonly int maxBlobs;
        private readonly List<Blob> blobs = new List<Blob>();
        private Blob current;

        /// <summary>
        /// Binds the analysis to an image plane and a rectangle. mode, maxBlobTableSize and maxRuns
        /// are not needed here (the blob table grows as needed); maxBlobs caps the blobs kept.
        /// </summary>
        public Connectivity(long oCamImage, vbVsToolRect worldRect, int mode, int maxBlobs, int maxBlobTableSize, int maxRuns)
        {
            plane = ImagePlane.FromHandle(oCamImage);
            tToolRect = worldRect;
            this.maxBlobs = maxBlobs;
        }

        public enum Feature
        {
            FEATURE_CENTER_X,
            FEATURE_CENTER_Y,

            /// <summary>Area: pixel count times the pixel size product.</summary>
            FEATURE_SUPERIMPOSITION,
            FEATURE_MAXIMUM_RADIUS,
            FEATURE_MINIMUM_RADIUS,
            FEATURE_LARGEST_RADIUS_ANGLE,
            FEATURE_SMALLEST_RADIUS_ANGLE,

            /// <summary>Major axis length of the equal-moment ellipse.</summary>
            FEATURE_LARGEST_RADIUS_OFFSET,
            FEATURE_LARGEST_RADIUS_OFFSET_ANGLE,

            /// <summary>Minor axis length of the equal-moment ellipse.</summary>
            FEATURE_SMALLEST_RADIUS_OFFSET,
            FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE,

            /// <summary>1 when the region touches the edge of the tool rectangle or image.</summary>
            FEATURE_BORDER,
        }

        /// <summary>Cursor moves of FindConnectivityBlob.</summary>
        public enum Relation
        {
            /// <summary>The first blob.</summary>
            RELATION_SELF = -1,

            /// <summary>The next blob, or the next hole of the same blob.</summary>
            RELATION_NEXT = -2,

            /// <summary>The first hole of the current blob.</summary>
            RELATION_CHILD = -3,

            /// <summary>The blob that holds the current hole.</summary>
            RELATION_PARENT = -4,
        }

        /// <summary>One step of a border chain in pixel coordinates (y up); 0 ends a chain.</summary>
        public enum ChainDirections
        {
            CHAIN_END = 0,
            CHAIN_RIGHT = 1,
            CHAIN_UP = 2,
            CHAIN_LEFT = 3,
            CHAIN_DOWN = 4,
        }

        /// <summary>Low 16 bits are errors, high 16 bits information.</summary>
        [Flags]
        public enum ResultFlags
        {
            SUCCESS = 0,

            /// <summary>The tool rectangle covers no image pixels.</summary>
            NO_PIXELS = 0x1,

            /// <summary>More blobs than maxBlobs; the rest were dropped.</summary>
            BLOB_LIMIT = 0x10000,
        }

        public vbVsToolRect tToolRect;

        public int yGrayscaleInput = 1;

        /// <summary>Non-zero: grey input is thresholded; zero: every non-zero pixel is white.</summary>
        public int yThreshold = 1;

        /// <summary>
        /// Grey levels from lBlackToWhite to lWhiteToBlack are white; when lWhiteToBlack is not above
        /// lBlackToWhite (a tool that never set it has 0), every level from lBlackToWhite up is.
        /// </summary>
        public int lBlackToWhite = 128;

        public int lWhiteToBlack = 255;

        /// <summary>Background grey: 128 and above means dark objects on white, below light objects on black.</summary>
        public short sBackground = 255;

        /// <summary>Object area limits in pixels.</summary>
        public int lMinArea;

        public int lMaxArea = int.MaxValue;

        /// <summary>Smaller holes are ignored.</summary>
        public int lMinHoleArea;

        public ResultFlags iResultFlags;

        public int iNumTotalBlobs;

        /// <summary>Labels the blobs and holes of the current image; returns the result flags.</summary>
        public int DoIt()
        {
            blobs.Clear();
            current = null;
            iNumTotalBlobs = 0;
            iResultFlags = ResultFlags.SUCCESS;
            var store = plane.Store;
            var frame = new RectFrame(tToolRect);
            if (!frame.PixelBounds(store, 0, out var x0, out var y0, out var x1, out var y1))
            {
                iResultFlags = ResultFlags.NO_PIXELS;
                return (int)iResultFlags;
            }

            // Work grid: the pixel box with a one-cell background frame, rows top first.
            int w = x1 - x0 + 3, h = y1 - y0 + 3;
            var bin = new byte[w * h];
            var inside = new bool[w * h];
            var wx = new double[w * h];
            var wy = new double[w * h];
            for (var py = y0; py <= y1; py++)
            {
                for (var px = x0; px <= x1; px++)
                {
                    var i = (y1 - py + 1) * w + px - x0 + 1;
                    store.PixelToWorld(px, py, out wx[i], out wy[i]);
                    if (!frame.Contains(wx[i], wy[i])) continue;
                    inside[i] = true;
                    int g = plane.Get(px, py);
                    var white = yThreshold != 0 ? g >= lBlackToWhite && (g <= lWhiteToBlack || lWhiteToBlack <= lBlackToWhite) : g != 0;
                    if (white != sBackground >= 128) bin[i] = 255;
                }
            }

            if (!inside.Any(b => b))
            {
                iResultFlags = ResultFlags.NO_PIXELS;
                return (int)iResultFlags;
            }

            int[,] objLabels, bgLabels;
            using (var m = new Mat(h, w, MatType.CV_8UC1))
            using (var inv = new Mat())
            {
                m.SetArray(bin);
                Cv2.ConnectedComponents(m, out objLabels, PixelConnectivity.Connectivity8);
                Cv2.BitwiseNot(m, inv);
                Cv2.ConnectedComponents(inv, out bgLabels, PixelConnectivity.Connectivity4);
            }

            var objects = Collect(objLabels, true, inside, wx, wy, w, h);
            foreach (var o in objects.Values.OrderBy(o => o.First))
            {
                if (o.Count < lMinArea || o.Count > lMaxArea) continue;
                if (blobs.Count >= maxBlobs)
                {
                    iResultFlags |= ResultFlags.BLOB_LIMIT;
                    break;
                }

                o.Measure(objLabels, store, x0, y1);
                o.Kept = true;
                blobs.Add(o);
            }

            var outer = bgLabels[0, 0];
            foreach (var hole in Collect(bgLabels, false, inside, wx, wy, w, h).Values.OrderBy(o => o.First))
            {
                if (hole.Label == outer || hole.Count < lMinHoleArea) continue;

                // The cell above a hole's first cell belongs to the object around it.
                objects.TryGetValue(objLabels[hole.First / w - 1, hole.First % w], out var parent);
                if (parent?.Kept != true) continue;
                hole.Measure(bgLabels, store, x0, y1);
                hole.Parent = parent;
                parent.Holes.Add(hole);
            }

            iNumTotalBlobs = blobs.Count;
            return (int)iResultFlags;
        }

        /// <summary>Moves the cursor; 0 when a blob or hole is now selected, 1 (cursor unchanged) otherwise.</summary>
        public int FindConnectivityBlob(Relation relation)
        {
            Blob next = null;
            switch (relation)
            {
                case Relation.RELATION_SELF:
                    next = blobs.FirstOrDefault();
                    break;
                case Relation.RELATION_NEXT:
                    var siblings = current?.Parent?.Holes ?? blobs;
                    var at = current == null ? -1 : siblings.IndexOf(current);
                    next = at >= 0 && at + 1 < siblings.Count ? siblings[at + 1] : null;
                    break;
                case Relation.RELATION_CHILD:
                    next = current?.Holes.FirstOrDefault();
                    break;
                case Relation.RELATION_PARENT:
                    next = current?.Parent;
                    break;
            }

            if (next == null) return 1;
            current = next;
            return 0;
        }

        public double GetConnectivityDoubleFeature(Feature feature)
        {
            return current == null ? 0 : current.Features[(int)feature];
        }

        public int GetConnectivityLongFeature(Feature feature)
        {
            return (int)GetConnectivityDoubleFeature(feature);
        }

        /// <summary>
        /// The 4-connected border of the current blob or hole: its first pixel (pixel coordinates)
        /// in start and the steps in chain, which grows when too short. Returns the step count.
        /// </summary>
        public int GetConnectivityBorderChain(ref ChainDirections[] chain, ref double[] start)
        {
            if (current == null) return 0;
            if (chain == null || chain.Length < current.Chain.Count + 1) chain = new ChainDirections[current.Chain.Count + 1];
            current.Chain.CopyTo(chain);
            chain[current.Chain.Count] = ChainDirections.CHAIN_END;
            if (start == null || start.Length < 2) start = new double[2];
            start[0] = current.StartX;
            start[1] = current.StartY;
            return current.Chain.Count;
        }

        public void Dispose()
        {
            blobs.Clear();
            current = null;
        }

        /// <summary>Regions of one label grid (objects, or background when objects is false) with their pixel sums.</summary>
        private static Dictionary<int, Blob> Collect(int[,] labels, bool objects, bool[] inside, double[] wx, double[] wy, int w, int h)
        {
            var found = new Dictionary<int, Blob>();
            for (var r = 1; r < h - 1; r++)
            {
                for (var c = 1; c < w - 1; c++)
                {
                    var i = r * w + c;
                    if (objects ? labels[r, c] == 0 : !inside[i]) continue;
                    if (!found.TryGetValue(labels[r, c], out var b)) found[labels[r, c]] = b = new Blob { Label = labels[r, c], First = i, R0 = r, R1 = r, C0 = c, C1 = c };
                    b.Count++;
                    b.Sx += wx[i]; b.Sy += wy[i];
                    b.Sxx += wx[i] * wx[i]; b.Syy += wy[i] * wy[i]; b.Sxy += wx[i] * wy[i];
                    b.R1 = r; b.C0 = Math.Min(b.C0, c); b.C1 = Math.Max(b.C1, c);
                    if (!inside[i - 1] || !inside[i + 1] || !inside[i - w] || !inside[i + w]) b.Clipped = true;
                }
            }

            return found;
        }

        /// <summary>An object or hole: pixel sums, features and border chain.</summary>
        private sealed class Blob
        {
            public int Label, First, Count, R0, R1, C0, C1;
            public double Sx, Sy, Sxx, Syy, Sxy, StartX, StartY;
            public bool Clipped, Kept;
            public Blob Parent;
            public readonly List<Blob> Holes = new List<Blob>();
            public readonly List<ChainDirections> Chain = new List<ChainDirections>();
            public readonly double[] Features = new double[12];

            /// <summary>Features from the sums and the outer border traced by OpenCV.</summary>
            public void Measure(int[,] labels, ImageStore store, int x0, int y1)
            {
                double cx = Sx / Count, cy = Sy / Count;
                double vxx = Sxx / Count - cx * cx, vyy = Syy / Count - cy * cy, vxy = Sxy / Count - cx * cy;
                var f = Features;
                f[(int)Feature.FEATURE_CENTER_X] = cx;
                f[(int)Feature.FEATURE_CENTER_Y] = cy;
                f[(int)Feature.FEATURE_SUPERIMPOSITION] = Count * store.XPixelSize * store.YPixelSize;
                var major = 0.5 * Math.Atan2(2 * vxy, vxx - vyy) * 180 / Math.PI;
                var root = Math.Sqrt(Math.Max(0, (vxx - vyy) * (vxx - vyy) / 4 + vxy * vxy));
                f[(int)Feature.FEATURE_LARGEST_RADIUS_OFFSET] = 4 * Math.Sqrt(Math.Max(0, (vxx + vyy) / 2 + root));
                f[(int)Feature.FEATURE_SMALLEST_RADIUS_OFFSET] = 4 * Math.Sqrt(Math.Max(0, (vxx + vyy) / 2 - root));
                f[(int)Feature.FEATURE_LARGEST_RADIUS_OFFSET_ANGLE] = major;
                f[(int)Feature.FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE] = Analysis.Wrap(major + 90);
                f[(int)Feature.FEATURE_BORDER] = Clipped ? 1 : 0;

                Point[][] contours;
                int mw = C1 - C0 + 3, mh = R1 - R0 + 3;
                var cells = new byte[mw * mh];
                for (var r = R0; r <= R1; r++)
                    for (var c = C0; c <= C1; c++)
                        if (labels[r, c] == Label) cells[(r - R0 + 1) * mw + c - C0 + 1] = 255;
                using (var mask = new Mat(mh, mw, MatType.CV_8UC1))
                {
                    mask.SetArray(cells);
                    Cv2.FindContours(mask, out contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxNone);
                }

                // Border points in pixel coordinates (y up): work cell (r, c) is pixel (x0 + c - 1, y1 - r + 1).
                var border = contours.OrderByDescending(k => k.Length).First()
                    .Select(p => new Point(x0 + C0 + p.X - 2, y1 - R0 - p.Y + 2)).ToList();
                double max = -1, min = double.MaxValue;
                foreach (var p in border)
                {
                    store.PixelToWorld(p.X, p.Y, out var bx, out var by);
                    var d = Math.Sqrt((bx - cx) * (bx - cx) + (by - cy) * (by - cy));
                    var a = Math.Atan2(by - cy, bx - cx) * 180 / Math.PI;
                    if (d > max) { max = d; f[(int)Feature.FEATURE_MAXIMUM_RADIUS] = d; f[(int)Feature.FEATURE_LARGEST_RADIUS_ANGLE] = a; }
                    if (d < min) { min = d; f[(int)Feature.FEATURE_MINIMUM_RADIUS] = d; f[(int)Feature.FEATURE_SMALLEST_RADIUS_ANGLE] = a; }
                }

                StartX = border[0].X;
                StartY = border[0].Y;
                for (var k = 0; k < border.Count && border.Count > 1; k++)
                {
                    var next = border[(k + 1) % border.Count];
                    int dx = next.X - border[k].X, dy = next.Y - border[k].Y;
                    if (dx != 0) Chain.Add(dx > 0 ? ChainDirections.CHAIN_RIGHT : ChainDirections.CHAIN_LEFT);
                    if (dy != 0) Chain.Add(dy > 0 ? ChainDirections.CHAIN_UP : ChainDirections.CHAIN_DOWN);
                }
            }
        }
    }
}
