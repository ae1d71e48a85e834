// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: the
// arc fitter that fits a circle to grey edges found on radial scans.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace ObmeRel
{
    /// <summary>
    /// Fits a circle to edges on radial scans from dNominalCenter (world units) across the band
    /// dNominalRadius +/- dSearchRadiusRange, between dSearchMinAngle and dSearchMaxAngle degrees
    /// (both 0: the full circle). On each scan the strongest edge of an allowed polarity is taken.
    /// </summary>
    public sealed class ArcFitter : IDisposable
    {
        private readonly ImagePlane plane;

        public ArcFitter(long oCamImage)
        {
            plane = ImagePlane.FromHandle(oCamImage);
        }

        /// <summary>What the fit may change.</summary>
        public enum FindWhat
        {
            /// <summary>Centre and radius.</summary>
            FIND_CIRCLE = 0,

            /// <summary>The radius about the nominal centre.</summary>
            FIND_RADIUS = 1,

            /// <summary>The centre at the nominal radius.</summary>
            FIND_CENTER = 2,
        }

        /// <summary>
        /// Edge polarity going outwards. POSITIVE is the circle's own edge as yBrightCircle sets it
        /// (non-zero: light to dark, zero: dark to light), NEGATIVE the opposite.
        /// </summary>
        public enum UseWhichEdges
        {
            POSITIVE = 0,
            NEGATIVE = 1,
            POSITIVE_WITH_NEGATIVE = 2,
        }

        /// <summary>Edge algorithm; only the sub-pixel grey edge exists here.</summary>
        public enum DesiredAlg
        {
            EDGE_SUBPIX = 3,
        }

        /// <summary>Low 16 bits are errors, high 16 bits information.</summary>
        [Flags]
        public enum ResultFlags
        {
            SUCCESS = 0,

            /// <summary>Too few edge points, or they do not fix a circle.</summary>
            TOO_FEW_EDGES = 0x1,
        }

        public double[] dNominalCenter = new double[2];

        public double dNominalRadius = 50;

        public double dSearchRadiusRange = 10;

        public double dSearchMinAngle;

        public double dSearchMaxAngle;

        /// <summary>Number of radial scans at most.</summary>
        public short sMaxEdgePoints = 360;

        public short sMaxIterations = 5000;

        public double dSigmaFilter = 1.5;

        /// <summary>In pixels: points nearer the circle than this are never dropped.</summary>
        public double dMinFilterDist = 2.0;

        /// <summary>Minimum edge contrast in grey levels.</summary>
        public short sThresh = 20;

        public UseWhichEdges sUseWhichEdges = UseWhichEdges.POSITIVE_WITH_NEGATIVE;

        /// <summary>Non-zero: a light circle on a darker outside.</summary>
        public short yBrightCircle;

        public FindWhat sFindWhat = FindWhat.FIND_CIRCLE;

        public DesiredAlg lDesiredAlg = DesiredAlg.EDGE_SUBPIX;

        public DisplayMode eDisplayMode;

        public ResultFlags iResultFlags;

        public double[] dFoundCenter = new double[2];

        public double dFoundRadius;

        public double dRMS;

        public short sNumEdgesFound;

        public short sNumEdgesUsed;

        /// <summary>Scans, filters and fits; returns the result flags.</summary>
        public int FitArc()
        {
            iResultFlags = ResultFlags.SUCCESS;
            sNumEdgesFound = sNumEdgesUsed = 0;
            dRMS = 0;
            var step = Analysis.PixelStep(plane.Store);
            double ncx = dNominalCenter[0], ncy = dNominalCenter[1], nr = Math.Abs(dNominalRadius);
            double a0 = dSearchMinAngle, span = dSearchMaxAngle - dSearchMinAngle;
            var full = dSearchMinAngle == 0 && dSearchMaxAngle == 0;
            if (full) span = 360;
            else if (span <= 0) span += 360;
            var scans = Math.Max(3, Math.Min((int)sMaxEdgePoints, (int)(nr * span * Math.PI / 180 / step) + 1));
            var r0 = Math.Max(0, nr - Math.Abs(dSearchRadiusRange));
            var samples = (int)((nr + Math.Abs(dSearchRadiusRange) - r0) / step) + 1;
            var own = yBrightCircle != 0 ? -1 : 1;
            var pts = new List<Point2d>();
            for (var i = 0; i < scans; i++)
            {
                var a = (a0 + span * i / (full ? scans : scans - 1)) * Math.PI / 180;
                double ux = Math.Cos(a), uy = Math.Sin(a);
                var g = Analysis.Profile(plane, ncx + r0 * ux, ncy + r0 * uy, ux * step, uy * step, samples);
                var best = Analysis.Edges(g, sThresh)
                    .Where(e => sUseWhichEdges == UseWhichEdges.POSITIVE_WITH_NEGATIVE
                        || Math.Sign(e.Contrast) == (sUseWhichEdges == UseWhichEdges.POSITIVE ? own : -own))
                    .OrderByDescending(e => Math.Abs(e.Contrast)).Take(1).ToList();
                if (best.Count == 0) continue;
                var r = r0 + best[0].Pos * step;
                pts.Add(new Point2d(ncx + r * ux, ncy + r * uy));
            }

            sNumEdgesFound = (short)pts.Count;
            double cx = ncx, cy = ncy, rad = nr;
            var used = Analysis.SigmaFilter(pts, p => Fit(p, ref cx, ref cy, ref rad) ? q => Math.Sqrt((q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy)) - rad : (Func<Point2d, double>)null,
                sFindWhat == FindWhat.FIND_RADIUS ? 1 : 3, dSigmaFilter, dMinFilterDist * step, sMaxIterations, out dRMS);
            if (used == null)
            {
                iResultFlags = ResultFlags.TOO_FEW_EDGES;
                return (int)iResultFlags;
            }

            sNumEdgesUsed = (short)used.Count;
            dFoundCenter[0] = cx;
            dFoundCenter[1] = cy;
            dFoundRadius = rad;
            return (int)iResultFlags;
        }

        public void Dispose()
        {
        }

        /// <summary>Least-squares circle through the points as sFindWhat allows; false when degenerate.</summary>
        private bool Fit(List<Point2d> p, ref double cx, ref double cy, ref double r)
        {
            cx = dNominalCenter[0];
            cy = dNominalCenter[1];
            r = Math.Abs(dNominalRadius);
            if (sFindWhat == FindWhat.FIND_RADIUS)
            {
                double x0 = cx, y0 = cy;
                r = p.Average(q => Math.Sqrt((q.X - x0) * (q.X - x0) + (q.Y - y0) * (q.Y - y0)));
                return true;
            }

            if (sFindWhat == FindWhat.FIND_CIRCLE)
            {
                // Algebraic start: x^2 + y^2 + a x + b y + c = 0.
                var m = new double[3, 3];
                var v = new double[3];
                foreach (var q in p)
                {
                    double[] row = { q.X, q.Y, 1 };
                    for (var i = 0; i < 3; i++)
                    {
                        for (var j = 0; j < 3; j++) m[i, j] += row[i] * row[j];
                        v[i] -= row[i] * (q.X * q.X + q.Y * q.Y);
                    }
                }

                var s = Analysis.Solve(m, v);
                if (s == null || s[0] * s[0] / 4 + s[1] * s[1] / 4 - s[2] <= 0) return false;
                cx = -s[0] / 2;
                cy = -s[1] / 2;
                r = Math.Sqrt(cx * cx + cy * cy - s[2]);
            }

            // Geometric refinement (Gauss-Newton) of the distances to the circle.
            var n = sFindWhat == FindWhat.FIND_CIRCLE ? 3 : 2;
            for (var it = 0; it < 20; it++)
            {
                var m = new double[n, n];
                var v = new double[n];
                foreach (var q in p)
                {
                    var d = Math.Max(1e-12, Math.Sqrt((q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy)));
                    double[] j = n == 3 ? new[] { -(q.X - cx) / d, -(q.Y - cy) / d, -1 } : new[] { -(q.X - cx) / d, -(q.Y - cy) / d };
                    for (var a = 0; a < n; a++)
                    {
                        for (var b = 0; b < n; b++) m[a, b] += j[a] * j[b];
                        v[a] -= j[a] * (d - r);
                    }
                }

                var s = Analysis.Solve(m, v);
                if (s == null) return false;
                cx += s[0];
                cy += s[1];
                if (n == 3) r += s[2];
                if (s.Sum(Math.Abs) < 1e-9) break;
            }

            return r > 0 && !double.IsNaN(cx + cy + r);
        }
    }
}
