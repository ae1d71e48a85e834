/*
 * Finds edges along a straight line in a camera image: it samples gray levels along a segment,
 * finds edge positions in those samples, maps them back onto the image, optionally tests one
 * measurement against a min/max range, and stores the results in millimetres. Doit runs the search
 * once for every location that GetLocationsToExecute returns, and DoItInternal handles one
 * location. Most settings live in three small arrays (iOpr, iIns, sIns), which the properties read
 * and write through enum indexes. Doit does nothing more after one run until ClearLinks resets
 * IsComplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;

using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.System;
using ObmeRel.Camera;

namespace ObmeRel.Tools.Wrappers
{
    [Serializable]
    public class EdgeFinder : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        #region Properties

        #region Data Properties

        /// <summary>
        /// Hidden from the property grid, because users edit it through Length instead.
        /// </summary>
        [Browsable(false), Description("Width of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Width { get; set; }

        /// <summary>
        /// Length and Width are the same value. GetStartAndEndPoints treats it as the full line
        /// length and places half of it on each side of the tool position.
        /// </summary>
        [Description("Length of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Length
        {
            get { return Width; }
            set { Width = value; }
        }

        /// <summary>
        /// The edge search in this class uses only the line length; Clone carries Height across
        /// with the other settings.
        /// </summary>
        [Browsable(false), Description("Height of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Height { get; set; }

        /// <summary>
        /// Kept in iOpr slot 1. It is the Threshold level for EDGE_BINARY, both Canny thresholds
        /// for EDGE_GRAYTHRESH, and it is also passed to every pixel processor.
        /// </summary>
        [Description("Edge Strength"), Category("3. Operation"), DefaultValue(0)]
        public int EdgeThreshold
        {
            get { return iOpr[(int)iOperate.oEdgeThresh]; }
            set { iOpr[(int)iOperate.oEdgeThresh] = value; }
        }

        /// <summary>
        /// Reading turns the stored tool object into its name, and writing looks the tool up by
        /// name, both through base-class helpers.
        /// </summary>
        [Category("3. Operation"), DefaultValue(""), Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName { get { return GetRelativeToolName(relativeVisionTool); } set { relativeVisionTool = GetRelativeTool(value); } }

        /// <summary>
        /// Members start at 1, so a stored 0 matches no member. With 0, DoItInternal passes the raw
        /// samples through, GetPixelProcessor returns null, and no edges are reported.
        /// </summary>
        public enum DesiredAlgorithms {
            EDGE_BINARY = 1,
            EDGE_GRAYTHRESH = 2,
            EDGE_SUBPIX = 3,
            EDGE_HIGH_PRECISION_SUBPIX = 4,
        }

        /// <summary>
        /// This one setting picks both the preprocessing of the sampled line in DoItInternal and
        /// the pixel processor in GetPixelProcessor.
        /// </summary>
        [Description("Desired Algorithm"), Category("3A. Advanced Operation"), DefaultValue(0)]
        public DesiredAlgorithms DesiredAlg
        {
            get { return (DesiredAlgorithms)iOpr[(int)iOperate.oDesiredAlg]; }
            set { iOpr[(int)iOperate.oDesiredAlg] = (int)value; }
        }

        /// <summary>
        /// Passed unchanged to whichever pixel processor is built; like the algorithm enum, its
        /// members start at 1.
        /// </summary>
        public enum DesiredGradients {
            EDGE_ALLGRADS = 1,
            EDGE_POSGRADS = 2,
            EDGE_NEGGRADS = 3,
        }

        [Description("Desired Gradients"), Category("3A. Advanced Operation"), DefaultValue(0)]
        public DesiredGradients DesiredGrads
        {
            get { return (DesiredGradients)iOpr[(int)iOperate.oDesiredGrads]; }
            set { iOpr[(int)iOperate.oDesiredGrads] = (int)value; }
        }

        /// <summary>
        /// Stored and cloned, but the sampling loop stops on MaxResults, not on this value.
        /// </summary>
        [Browsable(false), Description("Tool Max edge points"), Category("3A. Advanced Operation"), DefaultValue(0)]
        public int MaxEdgePoints
        {
            get { return iOpr[(int)iOperate.oMaxEdgePoints]; }
            set { iOpr[(int)iOperate.oMaxEdgePoints] = value; }
        }

        /// <summary>
        /// NONE is 0, which makes InspectPassed report "N/A"; each other member picks one
        /// measurement in InspectionTest.
        /// </summary>
        public enum EFInspectType {
            NONE,
            NUMBER_OF_POINTS,
            DISTANCE_TO_FIRST_POINT,
            DISTANCE_TO_LAST_POINT,
            DISTANCE_TO_MID_POINT,
            DISTANCE_FROM_FIRST_TO_LAST,
            GRAY_AVERAGE,
            GRAY_MIN,
            GRAY_MAX
        }

        public enum ResultIndex {
            iResultFlag = 0,
        }

        /// <summary>
        /// Indexes into iIns: the chosen inspection type, the label type, and the status of the
        /// last inspection (0 for pass, -1 for fail).
        /// </summary>
        public enum iInspect {
            oInsType = 0,
            oInsLabelType = 1,
            oInsStt = 2,
        }

        /// <summary>
        /// Indexes into iOpr. The highest index is 8, which fits inside the 11-slot array.
        /// </summary>
        public enum iOperate {
            oEdgeThresh = 1,
            oMaxEdgePoints = 2,
            oDesiredAlg = 3,
            oDesiredGrads = 4,
            oResultMode = 5,
            oShowResults = 6,
            oMaxResults = 7,
            oResultOnNotFound = 8,
        }

        /// <summary>
        /// Indexes into sIns: the lower and upper inspection limits, and the last measured value.
        /// </summary>
        public enum sInspect {
            oInsMin = 0,
            oInsMax = 1,
            oInsActual = 2,
        }

        /// <summary>
        /// These three arrays back the properties above; each enum index stays below their length
        /// of 11.
        /// </summary>
        private float[] sIns = new float[11];
        private int[] iIns = new int[11];
        private int[] iOpr = new int[11];

        [Description("Inspect Min Value"), Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMin
        {
            get { return (sIns[(int)sInspect.oInsMin]); }
            set { sIns[(int)sInspect.oInsMin] = value; }
        }

        [Description("Inspect Max Value"), Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMax
        {
            get { return (sIns[(int)sInspect.oInsMax]); }
            set { sIns[(int)sInspect.oInsMax] = value; }
        }

        [Description("Inspect Type"), Category("4. Inspection Settings"), DefaultValue(0)]
        public EFInspectType InspectType
        {
            get { return (EFInspectType)iIns[(int)iInspect.oInsType]; }
            set { iIns[(int)iInspect.oInsType] = (int)value; }
        }

        [Description("Inspect Label Type"), Category("4. Inspection Settings"), DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)iInspect.oInsLabelType]; }
            set { iIns[(int)iInspect.oInsLabelType] = (int)value; }
        }

        /// <summary>
        /// Shows the status left by the last location that found edges. A location that finds none
        /// leaves the previous status unchanged.
        /// </summary>
        [Description("Inspect Status"), Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                if (iIns[(int)iInspect.oInsType] == 0)
                    return "N/A";
                else if (iIns[(int)iInspect.oInsStt] == 0)
                    return "Pass";
                else
                    return "Fail";
            }
        }

        /// <summary>
        /// The last measured value, stored as a float, formatted as text.
        /// </summary>
        [Description("Inspect Actual Result"), Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectActual { get { return StringUtils.ToString(sIns[(int)sInspect.oInsActual]); } }

        [Browsable(true), Description("The color to use when rendering the result markers"), Category("5. Results Settings"), DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true), Description("The scale for the size of the result"), Category("5. Results Settings"), DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        [Description("X offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetX { get; set; }

        [Description("Y offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetY { get; set; }

        [Description("Angle offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetAngle { get; set; }

        public enum ResultModeType {
            RESULT_EDGE_POINTS,
            RESULT_FIRST_POINT,
            RESULT_LAST_POINT,
            RESULT_MID_POINT,
            RESULT_PASSTHRU_SOURCE,
            RESULT_HISTOGRAM,
            RESULT_GRAYLEVEL
        }

        /// <summary>
        /// Passthrough needs a source tool, so without one the setter logs a message and stores
        /// EDGE_POINTS instead. The source tool must therefore be set before this mode is chosen;
        /// Clone copies the source before ResultMode for this reason.
        /// </summary>
        [Description("Result Mode"), Category("5. Results Settings"), DefaultValue(0)]
        public ResultModeType ResultMode
        {
            get { return (ResultModeType)iOpr[(int)iOperate.oResultMode]; }
            set 
            {
                if (value == ResultModeType.RESULT_PASSTHRU_SOURCE)
                {
                    if (relativeVisionTool == null)
                    {
                        Log("Tool must have a source for this selection", false);
                        iOpr[(int)iOperate.oResultMode] = (int)ResultModeType.RESULT_EDGE_POINTS;
                        return;
                    }
                }
                iOpr[(int)iOperate.oResultMode] = (int)value;
            }
        }

        /// <summary>
        /// A value above 0 stops the scan as soon as the processor holds that many points. For
        /// example, 2 stops after the second edge. Zero or a negative value, such as the -1 from
        /// InitToolProperties, means no limit.
        /// </summary>
        [Description("Maximum number of requested results"), Category("5. Results Settings"), DefaultValue(0)]
        public int MaxResults
        {
            get { return iOpr[(int)iOperate.oMaxResults]; }
            set { iOpr[(int)iOperate.oMaxResults] = value; }
        }

        [Description("Show Result Graphics"), Category("5. Results Settings"), DefaultValue(0)]
        public VsResultType ShowResults
        {
            get { return (VsResultType)iOpr[(int)iOperate.oShowResults]; }
            set { iOpr[(int)iOperate.oShowResults] = (int)value; }
        }

        /// <summary>
        /// Read-only; nothing in this class writes iOpr slot 8.
        /// </summary>
        [Browsable(true), Description("Output result if not found"), Category("5. Results Settings"), DefaultValue(0)]
        public bool ResultOnNotFound { get { return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotFound]); } }

        /// <summary>
        /// Doit returns early while this is true, and ClearLinks sets it back to false.
        /// </summary>
        [Browsable(false), Description("Vision tool has been executed"), Category("Status"), DefaultValue(0)]
        public bool IsComplete
        {
            get { return oIsComplete; }
            set { oIsComplete = value; }
        }
        private bool oIsComplete = false;

        /// <summary>
        /// Holds the VisionResult entries of the last run; Doit empties the list before running.
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }
        private ResultObject oResult = new ResultObject();
        private IVisionTool relativeVisionTool;
        /// <summary>
        /// Builds a new list on every read, holding at most the single source tool.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList _RelativeToolList = new ArrayList();
                if (relativeVisionTool != null)
                {
                    _RelativeToolList.Add(relativeVisionTool);
                }
                return _RelativeToolList;
            }
        }

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor defaults differ from those in InitToolProperties, which for example
        /// chooses EDGE_GRAYTHRESH instead of EDGE_SUBPIX. Setting ResultMode here is safe without
        /// a source because EDGE_POINTS skips the source check.
        /// </summary>
        public EdgeFinder()
        {
            ImageBufferAccessType = ImageBufferType.Mat;
            ToolShape = Shape.Line;
            ResultType = VsResultType.LINE;
            ResultDisplayScale = 1.0;
            DesiredAlg = DesiredAlgorithms.EDGE_SUBPIX;
            DesiredGrads = DesiredGradients.EDGE_ALLGRADS;
            ResultMode = ResultModeType.RESULT_EDGE_POINTS;
        }

        #endregion

        #region IVisionTool Implementations

        /// <summary>
        /// Converts the camera image to gray once and reuses it for every location. IsComplete is
        /// set even when no location finds an edge, so a second call before ClearLinks keeps the
        /// earlier results.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (IsComplete) return (ExitCode.OK);

            // The list is emptied before the self-reference check, so a tool that uses itself as
            // its source ends each call with no results.
            Result.Results.Clear();

            // A tool set as its own source returns without marking itself complete, so each later
            // call repeats this check.
            if (relativeVisionTool == this) { return ExitCode.OK; }

            // The camera image's own Mat: it stays alive for later tools and runs.
            Mat color = this.CameraImage.ImageHandleMat;
            using (Mat gray = new Mat())
            {
                // Reduces the BGR image to one channel, so each later sample read is a single
                // byte.
                CvInvoke.CvtColor(color, gray, ColorConversion.Bgr2Gray);

                // The location data comes back as parallel arrays, one entry for each place where
                // the line is run.
                GetLocationsToExecute(oMode, isRemote, relativeVisionTool, out double[] xValues, out double[] yValues, out double[] angles, out int[] oids, out int[] resultIndexes, out bool isRelative);

                // All five arrays are read at index i, so they must all be as long as xValues.
                for (int i = 0; i < xValues.Length; i++)
                {
                    double x = xValues[i];
                    double y = yValues[i];
                    double angle = angles[i];
                    int objectID = oids[i];
                    int resultIndex = resultIndexes[i];
                    DoItInternal(gray, objectID, resultIndex, isRelative, x,y,angle);
                }
            }

            IsComplete = true;

            return (ExitCode.OK);
        }
        /// <summary>
        /// Handles one location: it builds the pixel line, samples it, preprocesses the samples,
        /// passes them through the edge processor, maps the found edges onto the image, runs the
        /// inspection and adds results. Both Mats are released in the finally block, even when a
        /// step throws.
        /// </summary>
        private void DoItInternal(Mat grayImage, int objectID, int resultIndex, bool isRelative, double x, double y, double angle)
        {
            Mat source = null;
            Mat lineIterator = null;
            try
            {
                // The image argument is passed as null here and is not read inside
                // GetStartAndEndPoints; the returned start and end are already in pixel
                // coordinates (y up), so y is flipped to the top-down Mat rows for sampling.
                GetStartAndEndPoints(source, x,y,angle, out GplTransform start, out GplTransform end);

                // Gives one gray value for each pixel along the line. The (int) casts truncate the
                // coordinates to whole pixels before sampling.
                lineIterator = LineIterator.SampleLine(grayImage, new Point((int)start.X, (int)(grayImage.Rows - start.Y)) , new Point((int)end.X, (int)(grayImage.Rows - end.Y)));

                switch (DesiredAlg)
                {
                    // Samples above EdgeThreshold become 255 and all others become 0, so the
                    // binary processor sees only two levels.
                    case DesiredAlgorithms.EDGE_BINARY: source = new Mat();
                        CvInvoke.Threshold(lineIterator, source, EdgeThreshold, 255.0, ThresholdType.Binary); break;
                    // Runs Canny on the sampled line with both hysteresis thresholds set to
                    // EdgeThreshold and a 3-wide aperture, so its output is also only 0 or 255.
                    case DesiredAlgorithms.EDGE_GRAYTHRESH: source = new Mat();
                        CvInvoke.Canny(lineIterator, source, EdgeThreshold, EdgeThreshold, 3, false); break;
                    // The two subpixel algorithms work on the raw gray samples.
                    default: source = lineIterator; break;
                }

                // Built again for every location, so each run starts with no points left from an
                // earlier one.
                EdgePixelProcessorBase pixelOperation = GetPixelProcessor();

                if (pixelOperation != null)
                {
                    // GetValue(i, 0) below reads this array as one column, with one row per sample
                    // along the line.
                    Array grayValues = source.GetData(true);
                    double sPixDist = 0.0;
                    // Spacing along the line in pixels per sample: the samples run from the start
                    // pixel to the end pixel, so a 200-pixel line gives 201 samples 1 apart and
                    // sample i sits at i from the start. With fewer than two samples it stays 0.
                    if (grayValues.Length > 1) { sPixDist = GplTransform.DistanceBetween(start, end) / (grayValues.Length - 1); }
                    // p0 to p1 forms the frame's X axis along the line. For example, start (0,0)
                    // and end (10,0) give p2 = (0,10).
                    GplVector p0 = new GplVector(start.X, start.Y, start.Z);
                    GplVector p1 = new GplVector(end.X, end.Y, end.Z);
                    GplVector p2 = new GplVector(start.X - (end.Y - start.Y), start.Y + (end.X - start.X), start.Z);
                    // p2 only fixes the plane of the frame, so it must not lie on the line through
                    // p0 and p1; it is taken a quarter turn off the line at p0, whatever its
                    // direction.
                    GplTransform frm = new GplTransform(p0, p1, p2);
                    // These statistics cover only the samples read before the loop stops.
                    double gLevel = 0;
                    double gMin = double.MaxValue;
                    double gMax = double.MinValue;
                    List<float> gPts = new List<float>();

                    for (int i = 0; i < grayValues.Length; i++)
                    {
                        // The cast assumes 8-bit samples, which the grayscale conversion and the
                        // 0/255 outputs above provide.
                        byte bytValue = (byte)grayValues.GetValue(i,0);
                        gLevel += bytValue;
                        gMin = Math.Min(bytValue, gMin);
                        gMax = Math.Max(bytValue, gMax);
                        gPts.Add(bytValue);
                        double iPos = i * sPixDist;
                        int iCex = 0;
                        // The first sample goes to Initialize and every later one goes to Process,
                        // so the processor sees the samples in order from start to end. Each
                        // sample's position is i times the spacing.
                        if (i == 0)
                            pixelOperation.Initialize(bytValue, iPos, iCex);
                        else
                            pixelOperation.Process(bytValue, iPos, iCex);
                        if (this.MaxResults > 0)
                        {
                            if (pixelOperation.Count >= MaxResults) break;
                        }
                    }

                    GplTransform[] ePoints = pixelOperation.Points;

                    // With no edges, this location adds no result and runs no inspection, and iIns
                    // and sIns keep their earlier values.
                    if (ePoints.Any())
                    {
                        foreach (GplTransform t in ePoints)
                        {
                            double x1 = t.X;
                            // The processor reports each edge as a distance along the line in X;
                            // the frame built from start, end and a point off the line maps
                            // that distance back into image coordinates.
                            GplTransform t1 = frm * new GplTransform(x1, 0, 0);
                            // Only X and Y are written back, and they are written into the
                            // processor's own point objects.
                            t.X = t1.X;
                            t.Y = t1.Y;
                        }


                        // For example, samples 10, 20 and 30 give gLevel 60 and gAvg 20.
                        double gAvg = (double)gLevel / grayValues.Length;

                        // Each location overwrites the stored status and actual value, so the
                        // properties show the last location that found edges.
                        InspectionTest(ePoints, start, end, gAvg, gMin, gMax, out int iInspResult, out double iInspActual);
                        iIns[(int)iInspect.oInsStt] = iInspResult;
                        sIns[(int)sInspect.oInsActual] = (float)iInspActual;

                        ProcessResults(ePoints, gPts.ToArray(), x, y, angle, objectID, resultIndex, iInspResult, iInspActual);
                    }

                }

            }
            finally
            {
                source?.Dispose();
                lineIterator?.Dispose();
            }
        }
        /// <summary>
        /// EDGE_BINARY gets the binary processor, and the other three members get the gray
        /// processor with averaging set to Simple, Complex or None. Any other value returns null.
        /// </summary>
        private EdgePixelProcessorBase GetPixelProcessor()
        {
            EdgePixelProcessorBase pixelOperation = null;
            switch (DesiredAlg)
            {
                case DesiredAlgorithms.EDGE_BINARY: pixelOperation = new BinaryEdgePixelProcessor(DesiredGrads, EdgeThreshold); break;
                case DesiredAlgorithms.EDGE_SUBPIX: pixelOperation = new GrayEdgePixelProcessor(DesiredGrads, EdgeThreshold, GrayEdgePixelProcessor.PixelAverageMode.Simple); break;
                case DesiredAlgorithms.EDGE_HIGH_PRECISION_SUBPIX: pixelOperation = new GrayEdgePixelProcessor(DesiredGrads, EdgeThreshold, GrayEdgePixelProcessor.PixelAverageMode.Complex); break;
                case DesiredAlgorithms.EDGE_GRAYTHRESH: pixelOperation = new GrayEdgePixelProcessor(DesiredGrads, EdgeThreshold, GrayEdgePixelProcessor.PixelAverageMode.None); break;
                default:break;
            }

            return pixelOperation;
        }
        /// <summary>
        /// Builds a transform at (x, y) with the angle as its last component, then steps half of
        /// Length back and forward along its X axis. For example, centre (50,20), Length 10 and
        /// angle 0 give ends at (45,20) and (55,20) before the conversion to pixels. The image
        /// parameter is not read.
        /// </summary>
        private void GetStartAndEndPoints(Mat image, double x, double y, double angle, out GplTransform start, out GplTransform end)
        {
            GplTransform position = new GplTransform(x, y, 0, 0, 0, angle);
            double hlen = (double)this.Length / 2.0;
            start = position * new GplTransform(-hlen, 0, 0);
            end = position * new GplTransform(hlen, 0, 0);

            CameraImage.ConvertToPixel(start.X, start.Y, out double pxlX, out double pxlY);
            start = new GplTransform(pxlX, pxlY, 0);

            CameraImage.ConvertToPixel(end.X, end.Y, out pxlX, out pxlY);
            end = new GplTransform(pxlX, pxlY, 0);
        }
        /// <summary>
        /// Sets inspectionResult to 0 for pass and -1 for fail. NONE leaves a pass with an actual
        /// value of 0. Start and the points are in pixel coordinates, so distance limits are
        /// compared in pixels, while the gray limits use 0–255 levels.
        /// </summary>
        private void InspectionTest(GplTransform[] points, GplTransform start, GplTransform end, double grayLevelAverage, double grayLevelMin, double grayLevelMax, out int inspectionResult, out double inspectionActual)
        {
            inspectionActual = 0.0;
            inspectionResult = 0;

            switch (InspectType)
            {
                case EFInspectType.NUMBER_OF_POINTS: InspectValue(points.Length, out inspectionResult, out inspectionActual); break;
                case EFInspectType.GRAY_MIN: InspectValue(grayLevelMin, out inspectionResult, out inspectionActual); break;
                case EFInspectType.GRAY_MAX: InspectValue(grayLevelMax, out inspectionResult, out inspectionActual); break;
                case EFInspectType.GRAY_AVERAGE: InspectValue(grayLevelAverage, out inspectionResult, out inspectionActual); break;
                // Needs at least two edges; with fewer it fails with an actual value of 0.
                case EFInspectType.DISTANCE_FROM_FIRST_TO_LAST:
                    inspectionResult = -1;
                    if (points.Length >= 2)
                    {
                        GplTransform pa = points.First();
                        GplTransform pe = points.Last();
                        InspectDistanceBetween(pa, pe, out inspectionResult, out inspectionActual);
                    }
                    break;
                // Measured from the line start, the end that lies at minus half the Length.
                case EFInspectType.DISTANCE_TO_LAST_POINT:
                    inspectionResult = -1;
                    if (points.Length >= 1)
                    {
                        GplTransform pe = points.Last();
                        InspectDistanceBetween(start, pe, out inspectionResult, out inspectionActual);
                    }
                    break;
                case EFInspectType.DISTANCE_TO_FIRST_POINT:
                    inspectionResult = -1;
                    if (points.Length >= 1)
                    {
                        GplTransform pa = points.First();
                        InspectDistanceBetween(start, pa, out inspectionResult, out inspectionActual);
                    }
                    break;
                // For example, first (10,0) and last (30,0) give a midpoint of (20,0), which is
                // then measured from the line start.
                case EFInspectType.DISTANCE_TO_MID_POINT:
                    inspectionResult = -1;
                    if (points.Length >= 2)
                    {
                        GplTransform pa = points.First();
                        GplTransform pe = points.Last();
                        GplTransform pm = new GplTransform((pa.X + pe.X) / 2.0, (pa.Y + pe.Y) / 2.0, 0.0);
                        InspectDistanceBetween(start, pm, out inspectionResult, out inspectionActual);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Both limits are inclusive: with a min of 5 and a max of 10, a distance of exactly 10
        /// passes.
        /// </summary>
        private void InspectDistanceBetween(GplTransform p1, GplTransform p2, out int inspectionResult, out double inspectionActual)
        {
            // The point-to-point distance is compared with InspectMin and InspectMax.
            inspectionActual = GplTransform.DistanceBetween(p1, p2);
            if (inspectionActual >= InspectMin && inspectionActual <= InspectMax) { inspectionResult = 0; } else { inspectionResult = -1; }
        }
        /// <summary>
        /// Both limits are inclusive here too, so with both limits left at 0, only a value of
        /// exactly 0 passes.
        /// </summary>
        private void InspectValue(double value, out int inspectionResult, out double inspectionActual)
        {
            inspectionActual = value;
            if (inspectionActual >= InspectMin && inspectionActual <= InspectMax) { inspectionResult = 0; } else { inspectionResult = -1; }
        }
        /// <summary>
        /// Called only when at least one edge was found, so First and Last always have a point to
        /// return. EDGE_POINTS adds one result for each edge, and every other mode adds exactly
        /// one. Every result keeps the parent angle.
        /// </summary>
        private void ProcessResults(GplTransform[] points, float[] grayLevels, double parentX, double parentY, double parentAngle, int objectID, int resultIndex, int inspectionResult, double inspectionActual)
        {
            switch (ResultMode)
            {
                case ResultModeType.RESULT_PASSTHRU_SOURCE:
                    AddResult(parentX, parentY, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, false);
                    break;
                case ResultModeType.RESULT_FIRST_POINT:
                {
                    // The offsets are added only in the first, last and midpoint modes.
                    GplTransform fp = points.First();
                    AddResult(fp.X, fp.Y, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, true);
                }
                    break;
                case ResultModeType.RESULT_LAST_POINT:
                {
                    GplTransform lp = points.Last();
                    AddResult(lp.X, lp.Y, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, true);
                }
                    break;
                case ResultModeType.RESULT_MID_POINT:
                {
                    GplTransform fp = points.First();
                    GplTransform lp = points.Last();
                    GplTransform mp = new GplTransform((fp.X + lp.X) / 2.0, (fp.Y + lp.Y) / 2.0, 0.0);
                    AddResult(mp.X, mp.Y, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, true);
                }
                    break;
                case ResultModeType.RESULT_EDGE_POINTS:
                    foreach (GplTransform gt in points)
                    {
                        AddResult(gt.X, gt.Y, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, false);
                    }

                    break;
                case ResultModeType.RESULT_GRAYLEVEL:
                    // Places one result at the parent location, carrying every gray sample that
                    // was read.
                    VisionResult rResult = AddResult(parentX, parentY, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, false);
                    rResult.sData = grayLevels.ToArray();
                    break;
                case ResultModeType.RESULT_HISTOGRAM:
                {
                    // Counts the samples into 256 bins. For example, samples 0, 0 and 255 put 2 in
                    // bin 0 and 1 in bin 255. After Threshold or Canny, only those two bins can
                    // fill.
                    VisionResult hResult = AddResult(parentX, parentY, parentAngle, objectID, resultIndex, inspectionResult, inspectionActual, false);
                    hResult.sData = new float[256];
                    foreach (float gl in grayLevels)
                    {
                        int iGl = (int)gl;
                        if (iGl >= 0 && iGl < 256) { hResult.sData[iGl]++; }
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Converts the pixel position to millimetres through the camera first, so the X and Y
        /// offsets are added in millimetres. The result is added to Result and also returned, so a
        /// caller can attach data to it.
        /// </summary>
        private VisionResult AddResult(double x,double y,double angle, int objectID, int resultIndex, int inspectionResult, double inspectionActual, bool applyOffsets)
        {
            // Convert to mm
            CameraImage.ConvertToMM(x, y, out double xMM, out double yMM);

            // Copy into vision results
            VisionResult result = new VisionResult();
            result.Xpos = xMM;
            result.Ypos = yMM;
            result.Theta = angle;
            if (applyOffsets)
            {
                result.Xpos += OffsetX;
                result.Ypos += OffsetY;
                result.Theta += OffsetAngle;
            }
            result.ObjectID = objectID;
            result.ObjectIndex = resultIndex;
            result.InspectActual = (float)inspectionActual;
            result.InspectStatus = inspectionResult;
            Result.Results.Add(result);
            return result;
        }
        /// <summary>
        /// Clearing IsComplete lets the next Doit run again; the mode argument is not read.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            return (ExitCode.OK);
        }
        /// <summary>
        /// Drops the link only when the given tool is the current source.
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == relativeVisionTool) { relativeVisionTool = null; }
            return (ExitCode.OK);
        }
        /// <summary>
        /// Gives the tool an empty result list after the base sets up its handles.
        /// </summary>
        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new ArrayList();
        }
        /// <summary>
        /// Replaces the result list with an empty one.
        /// </summary>
        public int InitTool()
        {
            Result.Results = new ArrayList();
            return (ExitCode.OK);

        }
        /// <summary>
        /// The defaults for a newly added tool. MaxResults -1 means no limit, and the region is
        /// sized from the camera through VisionToolUtils.
        /// </summary>
        public void InitToolProperties()
        {
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
            this.MaxResults = -1;
            this.ResultMode = ResultModeType.RESULT_EDGE_POINTS;
            this.ShowResults = VsResultType.POINT;
            this.EdgeThreshold = 20;
            this.MaxEdgePoints = 100;
            this.DesiredAlg = DesiredAlgorithms.EDGE_GRAYTHRESH;
            this.DesiredGrads = DesiredGradients.EDGE_ALLGRADS;
            this.ResultMode = ResultModeType.RESULT_EDGE_POINTS;
            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);

        }
        /// <summary>
        /// Makes a new tool with the same handles and copies the settings across. The source tool
        /// is assigned directly and then again by name, before ResultMode, so a passthrough mode
        /// survives the copy. The run state (IsComplete and results) starts fresh, and
        /// MaxEdgePoints and MaxResults are set twice with the same values.
        /// </summary>
        public IVisionTool Clone()
        {
            EdgeFinder vTool = new EdgeFinder();
            vTool.InitializeHandles(VisionSystem, LogService, CameraNumber);
            vTool.InitTool();
            vTool.Name = Name;
            vTool.Angle = Angle;
            vTool.CameraNumber = CameraNumber;
            vTool.EdgeThreshold = EdgeThreshold;
            vTool.Height = Height;
            vTool.InspectLabel = InspectLabel;
            vTool.InspectType = InspectType;
            vTool.InspectMax =InspectMax;
            vTool.InspectMin= InspectMin;
            vTool.MaxEdgePoints = MaxEdgePoints;
            vTool.MaxResults = MaxResults;
            vTool.OffsetAngle = OffsetAngle;
            vTool.OffsetX = OffsetX;
            vTool.OffsetY = OffsetY;
            vTool.relativeVisionTool = relativeVisionTool;
            vTool.RelativeToolName = RelativeToolName;
            vTool.ShowResults = ShowResults;
            vTool.ToolShape = ToolShape;
            vTool.Width = Width;
            vTool.XPos = XPos;
            vTool.YPos = YPos;
            vTool.DesiredAlg = (DesiredAlgorithms)iOpr[(int)iOperate.oDesiredAlg];
            vTool.DesiredGrads = (DesiredGradients)iOpr[(int)iOperate.oDesiredGrads];
            vTool.MaxEdgePoints = iOpr[(int)iOperate.oMaxEdgePoints];
            vTool.MaxResults = iOpr[(int)iOperate.oMaxResults];
            vTool.ResultMode = ResultMode;
            vTool.ResultDisplayColor = ResultDisplayColor;
            vTool.ResultDisplayScale = ResultDisplayScale;
            return vTool;
        }

        #endregion
    }
}
