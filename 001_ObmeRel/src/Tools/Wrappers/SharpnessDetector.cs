/*
 * Scores image sharpness in a rectangular region. A grayscale crop is taken at each location,
 * Canny edge detection marks edge pixels, and the score is the mean absolute intensity difference
 * between each edge pixel and its eight neighbours. Locations come from the tool's own XPos/YPos,
 * or, with a relative tool set, from each found result of that tool. Each location that passes the
 * bounds check adds one VisionResult carrying the score in sData[0]. IsComplete stops Doit from
 * running again until ClearLinks resets it.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using ObmeRel.Utils;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO.Ports;
using System.Linq;

namespace ObmeRel.Tools.Wrappers
{
    public class SharpnessDetector : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// Index of the sharpness score inside VisionResult.sData; InitializeToolResultsDisplay
        /// also uses it to pick the displayed value.
        /// </summary>
        public const int specialData_Sharpness = 0;

        // Private finder tool passed in as a relative tool
        IVisionTool relativeVisionTool = null;

        /// <summary>
        /// Region size; DoItInternal passes copies of Width and Height to the bounds check, so
        /// adjustments made there never write back into these properties.
        /// </summary>
        [Description("Width of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Width { get; set; }

        [Description("Height of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Height { get; set; }

        /// <summary>
        /// Only the tool object is stored: the getter derives the name from it and the setter
        /// resolves a name to a tool. Clone copies the link through this name.
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(relativeVisionTool);
            }
            set
            {
                relativeVisionTool = GetRelativeTool(value);
            }
        }

        private int upperThreshold; 
        [Category("3A. Advanced Operation")]
        [Description("The upper threshold is used to mark edges that are definitely edges")]
        public int UpperThreshold
        {
            get
            {
                return upperThreshold;
            }
            // Values below 1 are stored as 1, so setting 0 or -5 gives 1; this is Canny's second
            // (upper) threshold.
            set
            {
                int newValue = Math.Max(1, value);
                upperThreshold = newValue;
            }
        }

        private int lowerThreshold;
        [Category("3A. Advanced Operation")]
        [Description("The lower threshold is used to find faint pixels that are actually a part of an edges")]
        public int LowerThreshold
        {
            get
            {
                return lowerThreshold;
            }
            // Clamped to at least 1 in the same way; the two setters are independent and do not
            // compare the values with each other.
            set
            {
                int newValue = Math.Max(1, value);
                lowerThreshold = newValue;
            }
        }

        /// <summary>
        /// Used when operating a tool manually.
        /// When true, indicates that the tool has already been run and should not be run again.
        /// </summary>
        [Browsable(false)]
        public bool IsComplete { get; set; }

        /// <summary>
        /// Wraps oResult; Doit clears its Results list on every run that is not already complete.
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get
            {
                return this.oResult;
            }
            set
            {
                this.oResult = value;
            }
        }

        /// <summary>
        /// InspectMin and InspectMax always read 0 and discard any value written to them.
        /// </summary>
        [Browsable(false)]
        public float InspectMin
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }

        [Browsable(false)]
        public float InspectMax
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }

        /// <summary>
        /// Builds a new list on each read, holding the relative tool when one is set and empty
        /// otherwise.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList returnList = new ArrayList();
                if (relativeVisionTool != null)
                    returnList.Add((IVisionTool)relativeVisionTool);
                return returnList;
            }
        }

        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        public VsResultType ShowResults { get; set; }

        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings")]
        [DefaultValue(ResultColor.Gold)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        /// <summary>
        /// Always reads 0 and ignores writes, so GetLocationsToExecute adds 0 to the relative
        /// tool's Theta, and Clone's copy of Angle has no effect.
        /// </summary>
        [Browsable(false)]
        public override float Angle
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }

        /// <summary>
        /// OffsetX, OffsetY, OffsetAngle and MaxResults all read 0 and ignore writes.
        /// </summary>
        [Browsable(false)]
        public float OffsetX
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }
        [Browsable(false)]
        public float OffsetY
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }
        [Browsable(false)]
        public float OffsetAngle
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }
        [Browsable(false)]
        public int MaxResults
        {
            get
            {
                return 0;
            }
            set
            {
                ;
            }
        }
        [Browsable(false)]
        public bool ResultOnNotFound { get; } = false;

        [Browsable(false)]
        public override VsResultType ResultType { get; protected set; }

        /// <summary>
        /// Created at field initialisation so the constructor can assign Result.Results straight
        /// away.
        /// </summary>
        ResultObject oResult = new ResultObject();

        /// <summary>
        /// Thresholds are not set here, so both stay 0 until InitToolProperties sets 200/100 or
        /// Clone copies them through the clamping setters.
        /// </summary>
        public SharpnessDetector()
        {
            ImageBufferAccessType = Camera.ImageBufferType.Mat;
            ToolShape = Shape.None;
            ResultType = VsResultType.NONE;
            ResultDisplayScale = 1;
            Result.Results = new ArrayList();
        }

        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // A completed tool returns at once and keeps the results of its last run.
            if (this.IsComplete) return 0;
            this.Result.Results.Clear();
            // A tool linked to itself ends with an empty result list; otherwise
            // GetLocationsToExecute would call this same Doit again before IsComplete is set.
            if (this.relativeVisionTool == this) return 0;

            double[] simulatedX, simulatedY, simulatedAngle;
            this.GetLocationsToExecute(oMode, isRemote, out simulatedX, out simulatedY, out simulatedAngle);

            // Adds one result per location; if the relative tool found nothing, Results stays
            // empty but IsComplete still becomes true.
            for (int iSimulated = 0; iSimulated < simulatedX.Length; iSimulated++)
            {
                double x = simulatedX[iSimulated];
                double y = simulatedY[iSimulated];
                double angle = simulatedAngle[iSimulated];
                this.DoItInternal(x, y, angle);
            }

            this.IsComplete = true;
            return 0;
        }


        /// <summary>
        /// Measures one location and appends its result; the two Mats it creates are released in
        /// the finally block.
        /// </summary>
        private void DoItInternal(double x, double y, double angle)
        {
            Mat finderSource = null, edgeMat = null;
            try
            {
                double roiX = x;
                double roiY = y;

                double roiWidth = Width;
                double roiHeight = Height;
                bool isValid = VisionToolUtils.CheckRectangularRoiBounds(
                    this.HardwareCamera,
                    ref roiX,
                    ref roiY,
                    angle,
                    ref roiWidth,
                    ref roiHeight);

                // A region that fails the bounds check adds no result, so Results can hold fewer
                // entries than there were locations.
                if (!isValid)
                {
                    return;
                }

                // Extract the portion of the image we will be looking
                // for the object in. Note we are making sure it is
                // a byte sized grayscale mat to make it compatible with edge
                // detection and template matching algorithms.
                double newRoiX, newRoiY;
                finderSource = this.CameraImage.ExtractGrayscaleMatImage(roiX, roiY, roiWidth, roiHeight, out newRoiX, out newRoiY);

                // Run Canny Edge detection
                edgeMat = new Mat();
                // Canny takes the lower threshold first. Pixels with gradient above UpperThreshold
                // are edges; those between the thresholds are kept only when connected to a strong
                // edge.
                CvInvoke.Canny(finderSource, edgeMat, LowerThreshold, UpperThreshold);

                // Get access to raw pixel data
                Array edgeData = edgeMat.GetData(true);
                Array originalData = finderSource.GetData(true);

                // Count the difference in neighboring pixels
                double intensitySum = 0;
                // Worked case: an edge pixel of 100 whose eight neighbours are four 100s and four
                // 20s adds 4×0 + 4×80 = 320 over 8 comparisons, giving a sharpness of 40.
                int comparisonCount = 0;
                // The border row and column are skipped so every neighbour index stays inside the
                // image; a crop smaller than 3 pixels in either direction makes no comparisons and
                // scores 0.
                for (int row = 1; row < edgeMat.Rows - 1; row++)
                {
                    for (int col = 1; col < edgeMat.Cols - 1; col++)
                    {
                        if ((byte)edgeData.GetValue(row, col) != 0)
                        {
                            for (int rOffset = -1; rOffset <= 1; rOffset++)
                            {
                                for (int cOffset = -1; cOffset <= 1; cOffset++)
                                {
                                    // The centre pixel is excluded, so each edge pixel adds
                                    // exactly 8 comparisons to comparisonCount.
                                    if (rOffset != 0 || cOffset != 0)
                                    {
                                        // Intensities come from the grayscale source rather than
                                        // the edge map, which only decides which pixels are
                                        // sampled.
                                        byte intensity1 = (byte)originalData.GetValue(row, col);
                                        byte intensity2 = (byte)originalData.GetValue(row + rOffset, col + cOffset);
                                        intensitySum += Math.Abs(intensity1 - intensity2);
                                        comparisonCount++;
                                    }
                                }

                            }
                        }
                    }
                }

                // Dividing the intensity find sum of differences by the number of pixel comparisons made
                float curSharpness = comparisonCount > 0 ? (float)(intensitySum / comparisonCount) : 0;

                // The result stores the requested location and angle, not the roiX/roiY values the
                // bounds check may have adjusted.
                VisionResult visionResult = new VisionResult();
                visionResult.Xpos = x;
                visionResult.Ypos = y;
                visionResult.vsToolAngle = angle;
                visionResult.sData = new float[1];
                visionResult.sData[specialData_Sharpness] = curSharpness;
                Result.Results.Add(visionResult);
            }
            finally
            {
                // Runs on the early return and on exceptions too, so a skipped location still
                // releases any Mat it allocated.
                finderSource?.Dispose();
                edgeMat?.Dispose();
            }
        }

        /// <summary>
        /// Returns three parallel arrays of equal length, one entry per location to measure.
        /// </summary>
        private void GetLocationsToExecute(OperationMode oMode, bool isRemote, out double[] x, out double[] y, out double[] angle)
        {
            var listX = new global::System.Collections.Generic.List<double>();
            var listY = new global::System.Collections.Generic.List<double>();
            var listAngle = new global::System.Collections.Generic.List<double>();

            if (this.relativeVisionTool != null)
            {
                // The relative tool is run before its results are read; edit mode asks for the
                // best match only, otherwise for all results.
                this.relativeVisionTool.Doit(oMode, oMode == OperationMode.VsEditMode ? ReturnMode.VsReturnOne : ReturnMode.VsReturnAll, isRemote);

                // ResultSelect is 1-based, hence locIndex + 1; after the loop the relative tool is
                // left with its last result selected.
                for (int locIndex = 0; locIndex < this.relativeVisionTool.Result.ResultCount; locIndex++)
                {
                    this.relativeVisionTool.Result.ResultSelect = locIndex + 1;
                    // Only results whose detection bits equal Found are used; results with any
                    // error bit set are skipped.
                    if ((this.relativeVisionTool.Result.ResultSelected.ObjectErrorCode & ResultCode.ErrorDetection) == ResultCode.Found)
                    {
                        // The world position is taken while the result at locIndex is selected,
                        // using this tool's XPos/YPos, so each found object gives its own
                        // location.
                        PointF world = CoordinateUtils.vsGetWorldPosition(this.relativeVisionTool, this.XPos, this.YPos);
                        listX.Add(world.X);
                        listY.Add(world.Y);
                        // The tool's own angle is added to the found object's angle.
                        listAngle.Add(this.relativeVisionTool.Result.ResultSelected.Theta + this.Angle);
                    }
                }
            }
            else
            {
                // With no relative tool there is exactly one location: the tool's own position
                // with Angle, which is always 0.
                listX.Add(this.XPos);
                listY.Add(this.YPos);
                listAngle.Add(this.Angle);
            }

            x = listX.ToArray();
            y = listY.ToArray();
            angle = listAngle.ToArray();
        }

        /// <summary>
        /// Resets IsComplete so the next Doit measures again; the old results remain until that run
        /// clears them.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            this.IsComplete = false;
            return 0;
        }
        public int ClearRelTool(IVisionTool vsTool)
        {
            return 0;
        }
        /// <summary>
        /// Replaces the result list after the base class sets up its handles, so no earlier results
        /// carry over.
        /// </summary>
        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            //Recreate result list
            Result.Results = new ArrayList();
        }
        public int InitTool()
        {
            return 0;
        }
        /// <summary>
        /// Sets the default thresholds of 200/100 and sizes the region and result scale from the
        /// camera.
        /// </summary>
        public void InitToolProperties()
        {
            this.ShowResults = VsResultType.NONE;
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);
            this.UpperThreshold = 200;
            this.LowerThreshold = 100;
            VisionToolUtils.InitializeRectangularRoi(this, this.HardwareCamera);
        }
        /// <summary>
        /// Converts index 0 to its bit value, so the display shows the sharpness entry.
        /// </summary>
        protected override void InitializeToolResultsDisplay()
        {
            this.ToolDisplayResults = VisionToolUtils.ToBitValue(specialData_Sharpness);
        }

        /// <summary>
        /// The copy gets fresh handles and starts unrun, with IsComplete false and an empty result
        /// list. Thresholds pass through the clamping setters, and the relative tool is looked up
        /// again by name.
        /// </summary>
        public IVisionTool Clone()
        {
            var clone = new SharpnessDetector();
            clone.InitializeHandles(VisionSystem, LogService, CameraNumber);
            clone.InitTool();

            clone.Name = this.Name;
            clone.Height = this.Height;
            clone.Width = this.Width;
            clone.XPos = this.XPos;
            clone.YPos = this.YPos;
            clone.Angle = this.Angle;
            clone.RelativeToolName = this.RelativeToolName;
            clone.UpperThreshold = this.UpperThreshold;
            clone.LowerThreshold = this.LowerThreshold;
            clone.ResultDisplayColor = this.ResultDisplayColor;
            clone.ResultDisplayScale = this.ResultDisplayScale;
            clone.ShowResults = this.ShowResults;

            return clone;
        }
    }
}
