// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: a grey
// template taught from an image, as the Finder searches for it.
using System;
using System.IO;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>
    /// A grey template taught, on construction, from the pixels under a rectangle (world units),
    /// with its mask (non-zero cells take part), pyramid depth, search ranges and limits, and the
    /// matches the last Finder.Find found for it.
    /// </summary>
    public sealed class FTemplate : IDisposable
    {
        private Mat[] levels = new Mat[0];
        private Mat[] masks = new Mat[0];
        private byte[,] levelsMask;

        /// <summary>Teaches the template from the image under templateRect; angles in degrees, scales {x, y}.</summary>
        public FTemplate(long oCamImage, vbVsToolRect templateRect, int depth, double minAngle, double maxAngle, double[] minScale, double[] maxScale)
        {
            ImageHandle = oCamImage;
            tToolRect = templateRect;
            dMinAngle = minAngle;
            dMaxAngle = maxAngle;
            dMinScale = (double[])(minScale ?? new double[] { 1, 1 }).Clone();
            dMaxScale = (double[])(maxScale ?? new double[] { 1, 1 }).Clone();
            Teach(ImagePlane.FromHandle(oCamImage), depth);
        }

        /// <summary>Scoring: normalised grey correlation, 0 to 1.</summary>
        public enum CorrelationType
        {
            NORMALIZED = 0,
        }

        /// <summary>Low 16 bits are errors, high 16 bits information.</summary>
        [Flags]
        public enum ResultFlags
        {
            SUCCESS = 0,

            /// <summary>The rectangle covers no image pixels.</summary>
            EMPTY_TEMPLATE = 0x1,

            /// <summary>The template is of one grey level, so it cannot be correlated.</summary>
            NO_CONTRAST = 0x2,

            /// <summary>The template file could not be written.</summary>
            FILE_ERROR = 0x4,
        }

        /// <summary>One match: world centre, orientation (degrees), scale {x, y} and score (0 to 1).</summary>
        public sealed class FPoint
        {
            public double[] dLoc = new double[2];
            public double dOrientation;
            public double[] dScale = { 1, 1 };
            public double dScore;
        }

        public vbVsToolRect tToolRect;

        /// <summary>The template rectangle in pixel units.</summary>
        public vbVsToolRect tPixelRect;

        /// <summary>[row, column], top row first; non-zero cells take part in the correlation.</summary>
        public byte[,] pbMask;

        /// <summary>Pyramid levels used by the search (1 = full resolution only).</summary>
        public int iDepth;

        /// <summary>Kept with the template; the search always refines to sub-pixel.</summary>
        public int iAccuracy = 10;

        /// <summary>1 to 99 (faster with coarser angle and scale steps); -1 lets Finder.Plan choose.</summary>
        public int iSpeed = -1;

        /// <summary>Largest brightness offset (grey levels) of a match against the template.</summary>
        public int iOffsetValue = 255;

        /// <summary>Largest contrast gain (or its inverse) of a match against the template.</summary>
        public double dGainFactor = 4;

        /// <summary>Minimum score at the coarsest pyramid level.</summary>
        public double dLoResMinScore = 0.5;

        /// <summary>Minimum score at full resolution.</summary>
        public double dHiResMinScore = 0.7;

        public double dMinAngle;

        public double dMaxAngle;

        public double[] dMinScale;

        public double[] dMaxScale;

        public CorrelationType iCorrelationType;

        public int iMaxResultPoints = 500;

        public int iNumResultPoints;

        public FPoint[] ptFPoint = new FPoint[0];

        public ResultFlags iResultFlags;

        internal long ImageHandle { get; }

        /// <summary>The taught grey values [row, column], top row first; null when not taught.</summary>
        internal byte[,] Pixels { get; private set; }

        /// <summary>The most pyramid levels that keep the template at least 8 pixels across.</summary>
        internal int MaxDepth
        {
            get
            {
                var size = Pixels == null ? 0 : Math.Min(Pixels.GetLength(0), Pixels.GetLength(1));
                var depth = 1;
                while (depth < 10 && size >> depth >= 8) depth++;
                return depth;
            }
        }

        public string ErrorString() => iResultFlags == ResultFlags.SUCCESS ? "No error" : "Template: " + iResultFlags;

        /// <summary>Writes the template and its settings; returns 0, or -1 (FILE_ERROR set) on failure.</summary>
        public int SaveFTemplate(string file)
        {
            try
            {
                using (var w = new BinaryWriter(File.Create(file)))
                {
                    w.Write("VIS4FTPL1");
                    foreach (var r in new[] { tToolRect, tPixelRect })
                    {
                        w.Write(r.dCenter?[0] ?? 0); w.Write(r.dCenter?[1] ?? 0); w.Write(r.dWidth); w.Write(r.dHeight); w.Write(r.dAngle);
                    }

                    foreach (var i in new[] { iDepth, iAccuracy, iSpeed, iOffsetValue, (int)iCorrelationType, iMaxResultPoints }) w.Write(i);
                    foreach (var d in new[] { dGainFactor, dLoResMinScore, dHiResMinScore, dMinAngle, dMaxAngle, dMinScale[0], dMinScale[1], dMaxScale[0], dMaxScale[1] }) w.Write(d);
                    int rows = Pixels?.GetLength(0) ?? 0, cols = Pixels?.GetLength(1) ?? 0;
                    w.Write(rows);
                    w.Write(cols);
                    for (var r = 0; r < rows; r++)
                        for (var c = 0; c < cols; c++)
                        {
                            w.Write(Pixels[r, c]);
                            w.Write(MaskAt(r, c) ? (byte)1 : (byte)0);
                        }
                }

                iResultFlags &= ~ResultFlags.FILE_ERROR;
                return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                iResultFlags |= ResultFlags.FILE_ERROR;
                return -1;
            }
        }

        /// <summary>Reads a template written by SaveFTemplate; throws when the file is missing or not one.</summary>
        public void LoadFTemplate(string file)
        {
            using (var rd = new BinaryReader(File.OpenRead(file)))
            {
                if (rd.ReadString() != "VIS4FTPL1") throw new InvalidDataException("Not a template file: " + file);
                var rects = new vbVsToolRect[2];
                for (var k = 0; k < 2; k++)
                {
                    rects[k].dCenter = new[] { rd.ReadDouble(), rd.ReadDouble() };
                    rects[k].dWidth = rd.ReadDouble(); rects[k].dHeight = rd.ReadDouble(); rects[k].dAngle = rd.ReadDouble();
                }

                tToolRect = rects[0];
                tPixelRect = rects[1];
                iDepth = rd.ReadInt32(); iAccuracy = rd.ReadInt32(); iSpeed = rd.ReadInt32(); iOffsetValue = rd.ReadInt32();
                iCorrelationType = (CorrelationType)rd.ReadInt32(); iMaxResultPoints = rd.ReadInt32();
                dGainFactor = rd.ReadDouble(); dLoResMinScore = rd.ReadDouble(); dHiResMinScore = rd.ReadDouble();
                dMinAngle = rd.ReadDouble(); dMaxAngle = rd.ReadDouble();
                dMinScale = new[] { rd.ReadDouble(), rd.ReadDouble() };
                dMaxScale = new[] { rd.ReadDouble(), rd.ReadDouble() };
                int rows = rd.ReadInt32(), cols = rd.ReadInt32();
                var pixels = new byte[rows, cols];
                var mask = new byte[rows, cols];
                for (var r = 0; r < rows; r++)
                    for (var c = 0; c < cols; c++)
                    {
                        pixels[r, c] = rd.ReadByte();
                        mask[r, c] = rd.ReadByte();
                    }

                Pixels = rows > 0 && cols > 0 ? pixels : null;
                pbMask = mask;
                iResultFlags = Pixels == null ? ResultFlags.EMPTY_TEMPLATE : ResultFlags.SUCCESS;
                Release();
            }
        }

        public void Dispose()
        {
            Release();
        }

        /// <summary>Level l of the template pyramid (8-bit) and its mask (255 = used, null = all used).</summary>
        internal Mat Level(int l, out Mat mask)
        {
            if (levelsMask != pbMask || l >= levels.Length)
            {
                Release();
                levelsMask = pbMask;
                int rows = Pixels.GetLength(0), cols = Pixels.GetLength(1);
                var n = Math.Max(l + 1, iDepth);
                levels = new Mat[n];
                masks = new Mat[n];
                var m = new byte[rows * cols];
                for (var i = 0; i < m.Length; i++) m[i] = Pixels[i / cols, i % cols];
                levels[0] = new Mat(rows, cols, MatType.CV_8UC1);
                levels[0].SetArray(m);
                for (var i = 0; i < m.Length; i++) m[i] = MaskAt(i / cols, i % cols) ? (byte)255 : (byte)0;
                masks[0] = new Mat(rows, cols, MatType.CV_8UC1);
                masks[0].SetArray(m);
                for (var k = 1; k < n; k++)
                {
                    levels[k] = new Mat();
                    Cv2.PyrDown(levels[k - 1], levels[k]);
                    masks[k] = new Mat();
                    Cv2.Resize(masks[k - 1], masks[k], levels[k].Size(), 0, 0, InterpolationFlags.Area);
                    Cv2.Threshold(masks[k], masks[k], 254, 255, ThresholdTypes.Binary);
                }
            }

            mask = Cv2.CountNonZero(masks[l]) == masks[l].Total() ? null : masks[l];
            return levels[l];
        }

        private bool MaskAt(int r, int c) =>
            pbMask == null || r >= pbMask.GetLength(0) || c >= pbMask.GetLength(1) || pbMask[r, c] != 0;

        private void Release()
        {
            foreach (var m in levels) m?.Dispose();
            foreach (var m in masks) m?.Dispose();
            levels = new Mat[0];
            masks = new Mat[0];
            levelsMask = null;
        }

        /// <summary>Samples the rectangle's pixels along its own axes, one cell per pixel step.</summary>
        private void Teach(ImagePlane plane, int depth)
        {
            var store = plane.Store;
            var frame = new RectFrame(tToolRect);
            double w = 2 * frame.HalfW / store.XPixelSize, h = 2 * frame.HalfH / store.YPixelSize;
            int cols = (int)Math.Round(w - 1) + 1, rows = (int)Math.Round(h - 1) + 1;
            store.WorldToPixel(frame.Cx, frame.Cy, out var px, out var py);
            tPixelRect = new vbVsToolRect { dCenter = new[] { px, py }, dWidth = w, dHeight = h, dAngle = tToolRect.dAngle };
            Pixels = null;
            iDepth = Math.Max(1, depth);
            if (cols < 1 || rows < 1)
            {
                iResultFlags = ResultFlags.EMPTY_TEMPLATE;
                return;
            }

            var pixels = new byte[rows, cols];
            pbMask = new byte[rows, cols];
            int seen = 0, min = 255, max = 0;
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    frame.ToWorld((c - (cols - 1) / 2.0) * store.XPixelSize, ((rows - 1) / 2.0 - r) * store.YPixelSize, out var x, out var y);
                    store.WorldToPixel(x, y, out px, out py);
                    if (plane.Contains((int)Math.Round(px), (int)Math.Round(py))) seen++;
                    var g = (byte)Math.Round(plane.Sample(px, py));
                    pixels[r, c] = g;
                    min = Math.Min(min, g);
                    max = Math.Max(max, g);
                    pbMask[r, c] = 1;
                }
            }

            if (seen == 0)
            {
                iResultFlags = ResultFlags.EMPTY_TEMPLATE;
                return;
            }

            Pixels = pixels;
            iResultFlags = max > min ? ResultFlags.SUCCESS : ResultFlags.NO_CONTRAST;
            iDepth = Math.Min(iDepth, MaxDepth);
        }
    }
}
