// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: the
// line fitter that fits a straight edge inside a rotated tool rectangle.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>
    /// Fits a line to grey edges inside tToolRect (world units). The line runs along the
    /// rectangle's dAngle; scan lines cross it at dAngle - 90, from the side at dAngle + 90 to the
    /// opposite side, and on each the first edge of the requested polarity is taken.
    /// </summary>
    public sealed class LineFitter : IDisposable
    {
        private readonly ImagePlane plane;

        public LineFitter(long oCamImage)
        {
            plane = ImagePlane.FromHandle(oCamImage);
            tToolRect.dCenter = new double[2];
        }

        /// <summary>Edge polarity along the scan direction.</summary>
        public enum UseWhichEdges
        {
            /// <summary>Dark to light.</summary>
            DARK = 0,

            /// <summary>Light to dark.</summary>
            LIGHT = 1,
        }

        /// <summary>How edge points are chosen before the fit.</summary>
        public enum BiasFilter
        {
            BIAS_NONE = 0,

            /// <summary>Keep only the densest band of points within dAllowedAngularRange of the rectangle angle.</summary>
            BIAS_MAX_CONCENTRATION = 1,
        }

        /// <summary>Low 16 bits are errors, high 16 bits information.</summary>
        [Flags]
        public enum ResultFlags
        {
            SUCCESS = 0,

            /// <summary>Fewer than two edge points to fit.</summary>
            TOO_FEW_EDGES = 0x1,

            /// <summary>The densest band holds fewer than iMinPercentEdges percent of the scan lines.</summary>
            LOW_CONCENTRATION = 0x2,
        }

        public vbVsToolRect tToolRect;

        public UseWhichEdges sUseWhichEdges = UseWhichEdges.DARK;

        public BiasFilter sBiasFilter = BiasFilter.BIAS_NONE;

        /// <summary>Number of scan lines at most.</summary>
        public short sMaxEdgePoints = 1000;

        public short sMaxIterations = 5000;

        public double dSigmaFilter = 1.5;

        /// <summary>In pixels: points nearer the line than this are never dropped.</summary>
        public double dMinFilterDist = 20.0;

        /// <summary>Minimum edge contrast in grey levels.</summary>
        public short sThresh = 20;

        public int iMinPercentEdges = 50;

        public double dAllowedAngularRange = 2.0;

        public DisplayMode eDisplayMode;

        public ResultFlags iResultFlags;

        public double[] dFoundCenter = new double[2];

        /// <summary>Degrees, within 90 of tToolRect.dAngle.</summary>
        public double dFoundAngle;

        public double dRMS;

        public short sNumEdgesFound;

        public short sNumEdgesUsed;

        /// <summary>Scans, filters and fits; returns the result flags.</summary>
        public int FitLine()
        {
            iResultFlags = ResultFlags.SUCCESS;
            sNumEdgesFound = sNumEdgesUsed = 0;
            dRMS = 0;
            var f = new RectFrame(tToolRect);
            var step = Analysis.PixelStep(plane.Store);
            var lines = Math.Max(1, Math.Min((int)sMaxEdgePoints, (int)(2 * f.HalfW / step) + 1));
            var samples = (int)(2 * f.HalfH / step) + 1;
            var sign = sUseWhichEdges == UseWhichEdges.LIGHT ? -1 : 1;
            var pts = new List<Point2d>();
            for (var i = 0; i < lines; i++)
            {
                var u = lines == 1 ? 0 : -f.HalfW + 2 * f.HalfW * i / (lines - 1);
                f.ToWorld(u, f.HalfH, out var x, out var y);
                var g = Analysis.Profile(plane, x, y, f.Uy * step, -f.Ux * step, samples);
                foreach (var e in Analysis.Edges(g, sThresh))
                {
                    if (Math.Sign(e.Contrast) != sign) continue;
                    f.ToWorld(u, f.HalfH - e.Pos * step, out x, out y);
                    pts.Add(new Point2d(x, y));
                    break;
                }
            }

            sNumEdgesFound = (short)pts.Count;
            if (sBiasFilter == BiasFilter.BIAS_MAX_CONCENTRATION && pts.Count >= 2)
            {
                pts = Concentrate(pts, f, 2 * step);
                if (pts.Count * 100 < iMinPercentEdges * lines)
                {
                    iResultFlags = ResultFlags.LOW_CONCENTRATION;
                    return (int)iResultFlags;
                }
            }

            double cx = 0, cy = 0, dx = 1, dy = 0;
            var used = Analysis.SigmaFilter(pts, p =>
            {
                cx = p.Average(q => q.X);
                cy = p.Average(q => q.Y);
                double sxx = p.Sum(q => (q.X - cx) * (q.X - cx)), syy = p.Sum(q => (q.Y - cy) * (q.Y - cy));
                var sxy = p.Sum(q => (q.X - cx) * (q.Y - cy));
                var a = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                dx = Math.Cos(a);
                dy = Math.Sin(a);
                return q => -(q.X - cx) * dy + (q.Y - cy) * dx;
            }, 2, dSigmaFilter, dMinFilterDist * step, sMaxIterations, out dRMS);
            if (used == null)
            {
                iResultFlags = ResultFlags.TOO_FEW_EDGES;
                return (int)iResultFlags;
            }

            sNumEdgesUsed = (short)used.Count;
            var t = (f.Cx - cx) * dx + (f.Cy - cy) * dy;
            dFoundCenter[0] = cx + t * dx;
            dFoundCenter[1] = cy + t * dy;
            var delta = Analysis.Wrap(Math.Atan2(dy, dx) * 180 / Math.PI - tToolRect.dAngle);
            dFoundAngle = tToolRect.dAngle + (delta > 90 ? delta - 180 : delta <= -90 ? delta + 180 : delta);
            return (int)iResultFlags;
        }

        public void Dispose()
        {
        }

        /// <summary>Points in the fullest band (width band) over the allowed angles around the rectangle axis.</summary>
        private List<Point2d> Concentrate(List<Point2d> pts, RectFrame f, double band)
        {
            var range = Math.Min(Math.Max(dAllowedAngularRange, 0), 89);
            var stepDeg = Math.Max(range / 50, Math.Atan2(band / 2, Math.Max(2 * f.HalfW, band)) * 180 / Math.PI);
            var best = new List<Point2d>();
            for (var a = -range; a <= range + 1e-9; a += stepDeg)
            {
                var r = (tToolRect.dAngle + a) * Math.PI / 180;
                double nx = -Math.Sin(r), ny = Math.Cos(r);
                var sorted = pts.OrderBy(p => p.X * nx + p.Y * ny).ToList();
                for (int lo = 0, hi = 0; hi < sorted.Count; hi++)
                {
                    while ((sorted[hi].X - sorted[lo].X) * nx + (sorted[hi].Y - sorted[lo].Y) * ny > band) lo++;
                    if (hi - lo + 1 > best.Count) best = sorted.GetRange(lo, hi - lo + 1);
                }
            }

            return best;
        }
    }
}
