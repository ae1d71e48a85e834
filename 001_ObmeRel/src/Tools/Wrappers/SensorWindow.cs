/*
 * Waits for motion to start or to stop inside a rectangular region by comparing successive camera
 * frames. Doit gets the locations from GetLocationsToExecute and runs DoItInternal for each one.
 * It then sleeps for DelayAfterComplete seconds, if positive, and sets IsComplete. DoItInternal
 * takes a baseline patch, then repeatedly acquires a frame, extracts the same patch and scores the
 * change with GetPixelDifference. It stops when that count passes PixelChangeAmount in the
 * direction SenseMode asks for, or throws once MaximumTimeout elapses. Settings live in the sSize,
 * sOpr and iOpr arrays, indexed by the nested enums.
 */
namespace ObmeRel.Tools.Wrappers
{
    using global::System;
    using global::System.Collections;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Drawing;
    using global::System.Threading;
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;
    using Ralvenia.Common.Core.Logging;
    using ObmeRel.Camera;
    using ObmeRel.System;

    public class SensorWindow : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        /// <summary>
        /// Indexes sSize, which has 16 slots. Only the Width (2), Height (3) and offset (8 to 10)
        /// slots are read or written in this class.
        /// </summary>
        public new enum eAsize
        {
            oXpos,
            oYpos,
            oWidth,
            oHeight,
            oAngle,
            oXoffset = 8,
            oYoffset,
            oAngleOffset
        }

        /// <summary>
        /// Indexes iIns. DoItInternal copies iIns[oInsStt] into each result's InspectStatus.
        /// </summary>
        public new enum iInspect
        {
            oInsType,
            oInsLabelType,
            oInsStt
        }

        /// <summary>
        /// Indexes sOpr. Both the delay and the timeout are held in seconds.
        /// </summary>
        public new enum sOperate
        {
            oDelayTime,
            oTimeout
        }

        /// <summary>
        /// Indexes iOpr. The slots used here are WindowMode (1), Threshold (4), PixelChange (5),
        /// ShowResults (6) and MaxResults (7).
        /// </summary>
        public enum iOperate
        {
            oCamera,
            oWindowMode,
            oBitPlane,
            oCountWhitePixels,
            oThreshold,
            oPixelChange,
            oShowResults,
            oMaxResults
        }

        /// <summary>
        /// Result-display indices. InitializeToolResultsDisplay turns iPixelCount into the tool's
        /// display bit mask, and sData[0] holds that count.
        /// </summary>
        public enum ResultIndex
        {
            iPixelCount,
            sActualTime
        }

        /// <summary>
        /// Stored as an int in iOpr[1], so a freshly constructed tool reads as WAIT_MOTION_START
        /// until InitToolProperties sets WAIT_MOTION_STOP.
        /// </summary>
        public enum iSenseMode
        {
            WAIT_MOTION_START,
            WAIT_MOTION_STOP
        }

        private bool oIsComplete;
        private ResultObject oResult = new ResultObject();
        private IVisionTool relativeVisionTool;
        /// <summary>
        /// The backing arrays for the geometry, inspection and operation properties. The enum
        /// values above are their indices.
        /// </summary>
        private float[] sSize = new float[16];
        private int[] iIns = new int[11];
        private float[] sOpr = new float[11];
        private int[] iOpr = new int[11];

        public SensorWindow()
        {
            this.ImageBufferAccessType = ImageBufferType.Mat;
            this.ToolShape = Shape.Rectangle;
            this.ResultType = VsResultType.FRAME;
            this.ResultDisplayScale = 1d;
        }

        [Browsable(false)]
        public bool IsComplete
        {
            get
            {
                return this.oIsComplete;
            }

            set
            {
                this.oIsComplete = value;
            }
        }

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

        [Description("Width of Tool"), Category("2. Region Of Interest"), DefaultValue(fZERO)]
        public float Width
        {
            get
            {
                return this.sSize[(int)eAsize.oWidth];
            }

            set
            {
                this.sSize[(int)eAsize.oWidth] = value;
            }
        }

        [Description("Height of Tool"), Category("2. Region Of Interest"), DefaultValue(fZERO)]
        public float Height
        {
            get
            {
                return this.sSize[(int)eAsize.oHeight];
            }

            set
            {
                this.sSize[(int)eAsize.oHeight] = value;
            }
        }

        [Description("Operating Mode"), Category("3. Operation"), DefaultValue(iSenseMode.WAIT_MOTION_START)]
        public iSenseMode SenseMode
        {
            get
            {
                return (iSenseMode)this.iOpr[(int)iOperate.oWindowMode];
            }

            set
            {
                this.iOpr[(int)iOperate.oWindowMode] = (int)value;
            }
        }

        /// <summary>
        /// Applied to the eroded absolute frame difference. A pixel counts as changed only when its
        /// difference is strictly above this value.
        /// </summary>
        [Description("Threshold Value (0-255)"), Category("3. Operation"), DefaultValue(128)]
        public int EdgeThreshold
        {
            get
            {
                return this.iOpr[(int)iOperate.oThreshold];
            }

            set
            {
                this.iOpr[(int)iOperate.oThreshold] = value;
            }
        }

        /// <summary>
        /// Multiplied by 1000 and truncated to whole milliseconds, so 0.0005 becomes 0 and no sleep
        /// happens.
        /// </summary>
        [Description("Delay after complete (seconds)"), Category("3. Operation"), DefaultValue(128)]
        public float DelayAfterComplete
        {
            get
            {
                return this.sOpr[(int)sOperate.oDelayTime];
            }

            set
            {
                this.sOpr[(int)sOperate.oDelayTime] = value;
            }
        }

        /// <summary>
        /// Compared against elapsed milliseconds. Because the loop is do-while, at least one frame
        /// comparison is made even with a timeout of 0.
        /// </summary>
        [Description("Wait Timeout (seconds)"), Category("3. Operation"), DefaultValue(128)]
        public float MaximumTimeout
        {
            get
            {
                return this.sOpr[(int)sOperate.oTimeout];
            }

            set
            {
                this.sOpr[(int)sOperate.oTimeout] = value;
            }
        }

        /// <summary>
        /// Compared with the changed-pixel count using strict operators. A count exactly equal to
        /// this value satisfies neither sense mode.
        /// </summary>
        [Description("Change Threshold (in pixels)"), Category("3. Operation"), DefaultValue(128)]
        public int PixelChangeAmount
        {
            get
            {
                return this.iOpr[(int)iOperate.oPixelChange];
            }

            set
            {
                this.iOpr[(int)iOperate.oPixelChange] = value;
            }
        }

        /// <summary>
        /// InspectMin and InspectMax always read zero, and their setters discard the value.
        /// </summary>
        [Browsable(false), Description("Inspect Min Value"), Category("4. Inspection Settings"), DefaultValue(fZERO)]
        public float InspectMin
        {
            get
            {
                return fZERO;
            }

            set
            {
            }
        }

        [Browsable(false), Description("Inspect Max Value"), Category("4. Inspection Settings"), DefaultValue(fZERO)]
        public float InspectMax
        {
            get
            {
                return fZERO;
            }

            set
            {
            }
        }

        [Description("Show Result Graphics"), Category("5. Results Settings"), DefaultValue(VsResultType.NONE)]
        public VsResultType ShowResults
        {
            get
            {
                return (VsResultType)this.iOpr[(int)iOperate.oShowResults];
            }

            set
            {
                this.iOpr[(int)iOperate.oShowResults] = (int)value;
            }
        }

        [Browsable(true), Description("The color to use when rendering the result markers"),
         Category("5. Results Settings"), DefaultValue(ResultColor.None)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true), Description("The scale for the size of the result"), Category("5. Results Settings"),
         DefaultValue(0.0d)]
        public double ResultDisplayScale { get; set; }

        [Browsable(false), Description("X offset applied to result"), Category("5. Results Settings"), DefaultValue(fZERO)]
        public float OffsetX
        {
            get
            {
                return this.sSize[(int)eAsize.oXoffset];
            }

            set
            {
                this.sSize[(int)eAsize.oXoffset] = value;
            }
        }

        [Browsable(false), Description("Y offset applied to result"), Category("5. Results Settings"), DefaultValue(fZERO)]
        public float OffsetY
        {
            get
            {
                return this.sSize[(int)eAsize.oYoffset];
            }

            set
            {
                this.sSize[(int)eAsize.oYoffset] = value;
            }
        }

        [Browsable(false), Description("Angle offset applied to result"), Category("5. Results Settings"), DefaultValue(fZERO)]
        public float OffsetAngle
        {
            get
            {
                return this.sSize[(int)eAsize.oAngleOffset];
            }

            set
            {
                this.sSize[(int)eAsize.oAngleOffset] = value;
            }
        }

        [Browsable(false), Description("Maximum number of requested results"), Category("5. Results Settings"),
         DefaultValue(iZERO)]
        public int MaxResults
        {
            get
            {
                return this.iOpr[(int)iOperate.oMaxResults];
            }

            set
            {
                this.iOpr[(int)iOperate.oMaxResults] = value;
            }
        }

        /// <summary>
        /// Always false. On timeout, DoItInternal throws instead of adding a result.
        /// </summary>
        [Browsable(false), Description("Output result if not found"), Category("6. Results"), DefaultValue(iZERO)]
        public bool ResultOnNotFound
        {
            get
            {
                return false;
            }
        }

        [Browsable(false), Category("3. Operation"), DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(this.relativeVisionTool);
            }
            set
            {
                this.relativeVisionTool = this.GetRelativeTool(value);
            }
        }

        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList arrayList = new ArrayList();
                if (this.relativeVisionTool != null)
                {
                    arrayList.Add(this.relativeVisionTool);
                }

                return arrayList;
            }
        }

        /// <summary>
        /// Forwards to Result's one-based selection, with the same silent handling of out-of-range
        /// values.
        /// </summary>
        [Browsable(false), Description("Select Result"), Category("5. Results Settings"),
         DefaultValue(iZERO)]
        public int ResultSelect
        {
            get
            {
                return this.Result.ResultSelect;
            }
            set
            {
                this.Result.ResultSelect = value;
            }
        }

        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (this.IsComplete)
            {
                return iZERO;
            }

            // As in PointFinder, a self-link leaves the results empty and IsComplete unset.
            this.Result.Results.Clear();

            if (this.relativeVisionTool == this)
            {
                return iZERO;
            }

            double[] xpos;
            double[] ypos;
            double[] angle;
            int[] affliatedIds;
            int[] resultIndicies;
            bool isRelative;

            this.GetLocationsToExecute(
                oMode,
                isRemote,
                this.relativeVisionTool,
                out xpos,
                out ypos,
                out angle,
                out affliatedIds,
                out resultIndicies,
                out isRelative);

            // Locations run one after another, and each may block for up to MaximumTimeout. For
            // example, 3 locations with a 5 s timeout can take about 15 s before the delay. An
            // exception from any location leaves Doit with IsComplete still false.
            for (int i = iZERO; i < xpos.Length; i++)
            {
                double xpos1 = xpos[i];
                double ypos1 = ypos[i];
                double angle1 = angle[i];

                int objectId = affliatedIds[i];
                int resultIndex = resultIndicies[i];

                this.DoItInternal(objectId, resultIndex, xpos1, ypos1, angle1);
            }

            // The delay happens once after all locations, not per location, and only when every
            // location succeeded.
            int intWaitTime = (int)(this.DelayAfterComplete * 1000f);
            if (intWaitTime > 0)
            {
                Thread.Sleep(intWaitTime);
            }

            this.IsComplete = true;
            return iZERO;
        }

        /// <summary>
        /// Internal method to do the work 
        /// </summary>
        private void DoItInternal(int objectID, int resultIndex, double x, double y, double angle)
        {
            // When the bounds helper rejects the region, the method returns without a result and
            // without the timeout exception.
            double roiCenterX = x;
            double roiCenterY = y;
            double roiWidth = this.Width;
            double roiHeight = this.Height;

            if (!VisionToolUtils.CheckRectangularRoiBounds(
                this.HardwareCamera,
                ref roiCenterX,
                ref roiCenterY,
                angle,
                ref roiWidth,
                ref roiHeight))
            {
                return;
            }

            Mat firstMat = null; //this will be the grayscale image
            Mat secondImage = null; //the newly aquired image in grayscale

            try
            {
                // initialize
                Stopwatch stopWatch = Stopwatch.StartNew();
                // Timeout in milliseconds as a float. The loop condition compares it against the
                // stopwatch's long millisecond count.
                float timeOut = this.MaximumTimeout * 1000.0f;
                bool senseConditionMet = false;
                int pixelDifference = 0;

                double extractImageX, extractImageY;
                // The baseline patch comes from the current image buffer before any new frame is
                // acquired.
                firstMat = this.CameraImage.ExtractGrayscaleMatImage(
                    roiCenterX,
                    roiCenterY,
                    roiWidth,
                    roiHeight,
                    out extractImageY,
                    out extractImageX);

                // Each pass compares the new frame with the previous frame, not with the first
                // baseline. A change of 60 pixels per frame therefore never meets a
                // PixelChangeAmount of 100 in WAIT_MOTION_START, even after many frames.
                do
                {
                    //aquire new image and convert to grayscale
                    this.CameraImage.AcquireImage(true);
                    this.CameraImage.UpdateMatBuffer();
                    secondImage = this.CameraImage.ExtractGrayscaleMatImage(
                        roiCenterX,
                        roiCenterY,
                        roiWidth,
                        roiHeight,
                        out extractImageX,
                        out extractImageY);

                    pixelDifference = this.GetPixelDifference(
                        firstMat,
                        secondImage,
                        roiCenterX,
                        roiCenterY,
                        roiWidth,
                        roiHeight);

                    // The previous patch is released, and the new one becomes the baseline for the
                    // next pass. secondImage and firstMat then refer to the same Mat.
                    firstMat?.Dispose();
                    firstMat = secondImage;

                    switch (this.SenseMode)
                    {
                        // Met when more pixels changed than PixelChangeAmount. With 100, a count
                        // of 101 is met and 100 is not.
                        case iSenseMode.WAIT_MOTION_START:
                            {
                                //waiting for motion start
                                if (pixelDifference > this.PixelChangeAmount)
                                {
                                    this.Log("Motion detected!");
                                    senseConditionMet = true;
                                }

                                break;
                            }

                        // Met when fewer pixels changed than PixelChangeAmount. With 100, a count
                        // of 99 is met and 100 is not.
                        case iSenseMode.WAIT_MOTION_STOP:
                            {
                                //waiting for motion stop
                                if (pixelDifference < this.PixelChangeAmount)
                                {
                                    this.Log("No Motion");
                                    senseConditionMet = true;
                                }

                                break;
                            }
                    }
                }
                while (stopWatch.ElapsedMilliseconds < timeOut & !senseConditionMet);

                // On timeout an InvalidOperationException carrying the tool name and a fixed
                // status is thrown, and no result is added for this location.
                if (!senseConditionMet)
                {
                    int status = -4019;
                    throw new InvalidOperationException(
                        $"Vision Tool Failure {this.Name}, status = {status}");
                }

                // The result reports the requested location and angle, not the clamped region
                // centre. sData[0] holds the pixel count from the last comparison.
                VisionResult output = new VisionResult();
                output.Xpos = x;
                output.Ypos = y;
                output.Theta = angle;
                output.sData = new float[1];
                output.sData[0] = pixelDifference;
                output.InspectStatus = this.iIns[(int)iInspect.oInsStt];
                output.ObjectID = objectID;
                output.ObjectIndex = resultIndex;

                this.Result.Results.Add(output);
            }
            finally
            {
                firstMat?.Dispose();
                secondImage?.Dispose();
            }
        }

        /// <summary>
        /// Counts changed pixels between two equally sized grayscale patches: absolute difference,
        /// then one 3x3 erosion, then a binary threshold at EdgeThreshold, then a non-zero count.
        /// The region arguments are not used in the calculation.
        /// </summary>
        private int GetPixelDifference(
            Mat startImage,
            Mat comparisonImage,
            double roiCenterX,
            double roiCenterY,
            double roiWidth,
            double roiHeight)
        {
            Mat dif = null;
            Mat dif1 = null;
            Mat element = null;
            Mat difThresh = null;
            int count = 0;

            try
            {
                dif = new Mat();
                CvInvoke.AbsDiff(startImage, comparisonImage, dif);

                dif1 = new Mat();

                element = CvInvoke.GetStructuringElement(
                    ElementShape.Rectangle,
                    new Size(3, 3),
                    new Point(-1, -1));

                // Erosion takes the minimum over each 3x3 neighbourhood, with a Reflect101 border.
                // An isolated pixel differing by 200 among unchanged neighbours becomes 0, while
                // the centre of a 3x3 block that all differ by 200 stays at 200.
                CvInvoke.Erode(dif, dif1, element, new Point(-1, -1), 1, BorderType.Reflect101, new MCvScalar(0));
                difThresh = new Mat();
                // Binary thresholding sets values strictly above EdgeThreshold to 255 and all
                // others to 0. With EdgeThreshold 15, a difference of 16 counts and 15 does not.
                CvInvoke.Threshold(dif1, difThresh, this.EdgeThreshold, 255, ThresholdType.Binary);

                count = CvInvoke.CountNonZero(difThresh);
            }
            finally
            {
                // Every temporary Mat is released even if an OpenCV call throws, so each pass of
                // the polling loop does not accumulate unreleased Mats.
                dif?.Dispose();
                dif1?.Dispose();
                element?.Dispose();
                difThresh?.Dispose();
            }

            return count;
        }

        /// <summary>
        /// Only resets IsComplete, so the next Doit waits for motion again.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            this.IsComplete = false;
            return iZERO;
        }

        /// <summary>
        /// Drops the link only when the given tool is the current relative tool.
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == this.relativeVisionTool)
            {
                this.relativeVisionTool = null;
            }

            return iZERO;
        }

        public override void InitializeHandles(
            VisionSystem visionSystem,
            ILogService logService,
            int cameraNumber)
        {
            // The base initialisation runs first; the results list is then replaced, which resets
            // the selection to the first entry.
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            this.Result.Results = new ArrayList();
        }

        /// <summary>
        /// Unlike PointFinder, this leaves the results list untouched.
        /// </summary>
        public int InitTool()
        {
            return 0;
        }

        /// <summary>
        /// Defaults: wait for motion to stop, 100 changed pixels, a per-pixel difference threshold
        /// of 15, a 5 s timeout and no delay. ShowResults is zeroed by writing iOpr directly.
        /// </summary>
        public void InitToolProperties()
        {
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);

            this.iOpr[(int)iOperate.oShowResults] = iZERO;
            this.PixelChangeAmount = 100;
            this.EdgeThreshold = 15;

            this.MaximumTimeout = 5;
            this.DelayAfterComplete = 0f;

            this.SenseMode = iSenseMode.WAIT_MOTION_STOP;

            VisionToolUtils.InitializeRectangularRoi(this, this.HardwareCamera);
        }

        protected override void InitializeToolResultsDisplay()
        {
            this.ToolDisplayResults = VisionToolUtils.ToBitValue(ResultIndex.iPixelCount);
        }

        /// <summary>
        /// The clone gets the same handles, then has geometry and sensing settings copied. The
        /// relative link is copied by name and resolved again. Results and IsComplete are not
        /// carried over.
        /// </summary>
        public IVisionTool Clone()
        {
            SensorWindow vsTool = new SensorWindow();

            vsTool.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            vsTool.InitTool();

            vsTool.Name = this.Name;
            vsTool.Angle = this.Angle;
            vsTool.CameraNumber = this.CameraNumber;
            vsTool.Height = this.Height;
            vsTool.OffsetAngle = this.OffsetAngle;
            vsTool.OffsetX = this.OffsetX;
            vsTool.OffsetY = this.OffsetY;
            vsTool.RelativeToolName = this.RelativeToolName;
            vsTool.ShowResults = this.ShowResults;
            vsTool.ToolShape = this.ToolShape;
            vsTool.Width = this.Width;
            vsTool.XPos = this.XPos;
            vsTool.YPos = this.YPos;

            vsTool.SenseMode = this.SenseMode;
            vsTool.PixelChangeAmount = this.PixelChangeAmount;
            vsTool.MaximumTimeout = this.MaximumTimeout;
            vsTool.EdgeThreshold = this.EdgeThreshold;
            vsTool.DelayAfterComplete = this.DelayAfterComplete;

            vsTool.ResultDisplayColor = this.ResultDisplayColor;
            vsTool.ResultDisplayScale = this.ResultDisplayScale;

            return vsTool;
        }
    }
}
