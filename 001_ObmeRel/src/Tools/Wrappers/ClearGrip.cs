/*
 * Exposes the parameter arrays as property-grid settings and measures edge density in a
 * rectangular region. Doit asks the base class for one or more positions, taken from the linked
 * relative tool when one is set. For each position, DoItInternal crops a grayscale region and runs
 * Canny edge detection. It counts the non-zero edge pixels and stores that count with the region's
 * pixel total in a VisionResult, adds the offsets, and then InspectionTest checks the count
 * against the min/max limits. IsComplete makes Doit a one-shot per cycle until ClearLinks resets
 * it; InitToolProperties sets the defaults and Clone copies the settings into a new tool.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using Emgu.CV;
using Emgu.CV.CvEnum;
using ObmeRel.System;

namespace ObmeRel.Tools.Wrappers
{
    public partial class ClearGrip
    {
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        [Description("Width of Tool")]
        public Single Width
        {
            get { return sSize[(int)eAsize.oWidth]; }
            set { sSize[(int)eAsize.oWidth] = value; }
        }

        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        [Description("Height of Tool")]
        public Single Height
        {
            get { return sSize[(int)eAsize.oHeight]; }
            set { sSize[(int)eAsize.oHeight] = value; }
        }

        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public String RelativeToolName
        {
            // The getter turns the linked tool into a name and the setter replaces
            // relativeVisionTool. Doit passes that link on as the source of the positions to
            // measure.
            get {return GetRelativeToolName(relativeVisionTool); }
            set { relativeVisionTool = GetRelativeTool(value); }
        }

        [Category("3. Operation")]
        [DefaultValue(0)]
        [Description("Edge Strength")]
        public Int32 EdgeThreshold
        {
            // The same value is passed to Canny as both the low and the high threshold, so the
            // hysteresis has no weak band between them.
            get { return iOpr[(int)iOperate.oEdgeThresh]; }
            set { iOpr[(int)iOperate.oEdgeThresh] = (int)value; }
        }

        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        [Description("Inspect Min Value")]
        public Single InspectMin
        {
            // The limits are inclusive: InspectionTest fails a result only when its count is
            // strictly below InspectMin or strictly above InspectMax.
            get { return sIns[(int)sInspect.oInsMin]; }
            set { sIns[(int)sInspect.oInsMin] = value; }
        }

        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        [Description("Inspect Max Value")]
        public Single InspectMax
        {
            get { return sIns[(int)sInspect.oInsMax]; }
            set { sIns[(int)sInspect.oInsMax] = value; }
        }

        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        [Description("Inspect Type")]
        public CGInspectType InspectType
        {
            // Stored as an int in iIns; 0 (NONE) makes InspectionTest skip the limit check and
            // makes InspectPassed show N/A.
            get { return (CGInspectType)iIns[(int)iInspect.oInsType]; }
            set { iIns[(int)iInspect.oInsType] = (int)value; }
        }

        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        [Description("Inspect Label Type")]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)iInspect.oInsLabelType]; }
            set { iIns[(int)iInspect.oInsLabelType] = (int)value; }
        }

        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        [Description("Inspect Status")]
        public String InspectPassed
        {
            get
            {
                // A type of 0 reports N/A whatever the status slot holds. Otherwise a status slot
                // of zero reads as Pass and any other value reads as Fail.
                if (iIns[(int)iInspect.oInsType] == 0)
                {
                    return "N/A";
                }
                else if (iIns[(int)iInspect.oInsStt] == 0)
                {
                    return "Pass";
                }
                return "Fail";
            }
        }

        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        [Description("Inspect Actual Result")]
        public String InspectActual
        {
            get { return StringUtils.ToString(sIns[(int)sInspect.oInsActual]); }
        }

        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("Show Result Graphics")]
        public VsResultType ShowResults
        {
            get { return (VsResultType)iOpr[(int)iOperate.oShowResults]; }
            set { iOpr[(int)iOperate.oShowResults] = (int)value; }
        }

        /// <summary>
        /// The color used during rendering of the result markers
        /// </summary>
        [Browsable(true)] // True allow visible within Property List
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("The color to use when rendering the result markers")]
        public ResultColor ResultDisplayColor { get; set; }

        /// <summary>
        /// The scale applied to overlays when rendering results
        /// </summary>
        [Browsable(true)] // True allow visible within Property List
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("The scale for the size of the result")]
        public Double ResultDisplayScale { get; set; }

        /// <summary>
        /// The offsets are added to each result's position and angle after measuring and do not
        /// move the region that is examined; they are hidden from the grid.
        /// </summary>
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("X offset applied to result")]
        [Browsable(false)]
        public Single OffsetX
        {
            get { return sSize[(int)eAsize.oXoffset]; }
            set { sSize[(int)eAsize.oXoffset] = value; }
        }

        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("Y offset applied to result")]
        [Browsable(false)]
        public Single OffsetY
        {
            get { return sSize[(int)eAsize.oYoffset]; }
            set { sSize[(int)eAsize.oYoffset] = value; }
        }

        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("Angle offset applied to result")]
        [Browsable(false)]
        public Single OffsetAngle
        {
            get { return sSize[(int)eAsize.oAngleOffset]; }
            set { sSize[(int)eAsize.oAngleOffset] = value; }
        }

        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("Maximum number of requested results")]
        [Browsable(false)]
        public Int32 MaxResults
        {
            get { return iOpr[(int)iOperate.oMaxResults]; }
            set { iOpr[(int)iOperate.oMaxResults] = (int)value; }
        }

        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("Output result if not found")]
        [Browsable(false)]
        public bool ResultOnNotFound
        {
            // Read-only: it has no setter, so Clone does not carry it over.
            get { return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotFound]); }            
        }

        [Category("Status")]
        [DefaultValue(0)]
        [Description("Vision tool has been executed")]
        [Browsable(false)]
        public bool IsComplete
        {
            get { return oIsComplete; }
            set { oIsComplete = value; }
        }

        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }

        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            // Builds a new list on each read, holding either nothing or the single linked tool.
            get { ArrayList outArray = new ArrayList(); if (relativeVisionTool != null) { outArray.Add(relativeVisionTool); }; return outArray; }
        }

        /// <summary>
        /// Executes the tool against the current camera image at each input location 
        /// and counts the edge pixels within the region of interest.
        /// </summary>
        /// <param name="oMode">The desired runtime operation mode</param>
        /// <param name="rMode">The desired result return mode</param>
        /// <param name="isRemote">Are we executing the tool remotely</param>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // Returns before clearing, so a second call in the same cycle leaves the previous
            // results in place.
            if (IsComplete)
            {
                return 0;
            }

            // The clear comes before the self-link check, so a tool linked to itself returns with
            // no results and IsComplete still false.
            Result.Results.Clear();

            if (relativeVisionTool == this)
            {
                return 0;
            }

            double[] xpos;
            double[] ypos;
            double[] angles;
            int[] objectIds;
            int[] resultIndices;
            bool isRelative;

            // Fills five parallel arrays with one entry per location; the loop reads all of them
            // by xpos's length.
            GetLocationsToExecute(oMode, isRemote, this.relativeVisionTool, out xpos, out ypos, out angles, 
                out objectIds, out resultIndices, out isRelative);

            for (int index = 0; index < xpos.Length; index++)
            {
                var x = xpos[index];
                var y = ypos[index];
                var angle = angles[index];
                var objectId = objectIds[index];
                var resultIndex = resultIndices[index];

                // Each location adds at most one result, and none when the region fails the bounds
                // check.
                DoItInternal(objectId, resultIndex, isRelative, x, y, angle);
            }

            // Set only after every location is processed; an exception thrown from DoItInternal
            // propagates and leaves the tool incomplete.
            IsComplete = true;
            return 0;
        }

        private void DoItInternal(int objectID, int resultIndex, bool isRelative, double x, double y, double angle)
        {
            VisionResult visionResult = null;
            Mat imageSrc = null;
            Mat edgeSrc = null;

            // perform + generate results
            try
            {
                // These are copies because CheckRectangularRoiBounds takes them by ref and may
                // change them. A false return skips this location without producing a result.
                double roiX = x;
                double roiY = y;
                double roiWidth = Width;
                double roiHeight = Height;

                if (VisionToolUtils.CheckRectangularRoiBounds(HardwareCamera, ref roiX, ref roiY, angle, ref roiWidth, ref roiHeight))
                {
                    double extractX;
                    double extractY;

                    // A zero angle uses a plain axis-aligned crop; any other angle uses the
                    // rotated extraction.
                    if (angle == 0.0)
                    {
                        imageSrc = CameraImage.ExtractGrayscaleMatImage(roiX, roiY, roiWidth, roiHeight, out extractX, out extractY);
                    }
                    else
                    {
                        imageSrc = CameraImage.ExtractRotatedGrayscaleMatImage(roiX, roiY, roiWidth, roiHeight, angle, out extractY, out extractX);
                    }

                    edgeSrc = new Mat();
                    // Produces a binary edge map, so CountNonZero gives the number of edge pixels.
                    CvInvoke.Canny(imageSrc, edgeSrc, EdgeThreshold, EdgeThreshold);
                    int count = CvInvoke.CountNonZero(edgeSrc);
                    // The area is the extracted image's pixel count. For example, a 100×50 crop
                    // with 320 edge pixels gives sData = {320, 5000}. The stored position is the
                    // input x and y, not the bounds-adjusted values.
                    int size = edgeSrc.Height * edgeSrc.Width;

                    visionResult = new VisionResult
                    {
                        Xpos = x,
                        Ypos = y,
                        Theta = angle,
                        sData = new float[2]
                        {
                            count,
                            size
                        }
                    };
                }
            }
            finally
            {
                // The native Mats are released even when extraction or Canny throws. In that case
                // visionResult stays null and the exception continues up to Doit.
                if (imageSrc != null)
                {
                    imageSrc.Dispose();
                }
                if (edgeSrc != null)
                {
                    edgeSrc.Dispose();
                }
            }

            // finalize result
            if (visionResult != null)
            {
                // The result is tied back to its source location by index and ID. The offsets are
                // then added, so x = 120 with OffsetX = 5 gives Xpos = 125.
                visionResult.ObjectIndex = resultIndex;
                visionResult.ObjectID = objectID;
                visionResult.Xpos += OffsetX;
                visionResult.Ypos += OffsetY;
                visionResult.Theta += OffsetAngle;
                Result.Results.Add(visionResult);

                // process inspection
                InspectionTest(visionResult);
            }
       }



        /// <summary>
        /// Resets the completion state of this tool.
        /// </summary>
        /// <param name="Mode">The desired operation mode</param>
        /// <returns>Returns 0</returns>
        public int ClearLinks(OperationMode Mode)
        {
            // Only the completion flag is reset; the link and the last results are left alone, so
            // the next Doit runs again.
            this.IsComplete = false;
            return 0;
        }

        /// <summary>
        /// Removes the given vision tool if it is the linked tool.
        /// </summary>
        /// <param name="vsTool">Vision tool to check and remove</param>
        /// <returns>Returns 0</returns>
        public int ClearRelTool(IVisionTool vsTool)
        {
            // Compares references and unlinks only when the given tool is the current link; any
            // other tool leaves the link unchanged.
            if (vsTool == this.relativeVisionTool)
            {
                this.relativeVisionTool = null;
            }
            return 0;
        }

        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            // Doit clears Result.Results without creating it, so the list must exist before the
            // first run.
            Result.Results = new ArrayList();
        }

        public int InitTool()
        {
            // Replaces the result list with an empty one; Clone calls this after initializing the
            // handles.
            Result.Results = new ArrayList();
            return 0;
        }

        public void InitToolProperties()
        {
            // Initialize Vision Tool Options
            this.ResultDisplayColor = ResultColor.Gold;
            // The defaults show region result values and use edge threshold 30 with edge-count
            // inspection. InspectMin stays 0, so counts from 0 to 100 pass.
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);

            // Initialize Operations
            this.iOpr[(int)ClearGrip.iOperate.oShowResults] = (int)VsResultType.REGION_RESULT_VALUE;
            this.iOpr[(int)ClearGrip.iOperate.oEdgeThresh] = 30;
            this.iIns[(int)ClearGrip.iInspect.oInsType] = (int)CGInspectType.EDGE_COUNT;
            this.iIns[(int)ClearGrip.iInspect.oInsLabelType] = (int)InspectLabelType.LABEL;
            this.InspectMax = 100;

            // Initialize ROI
            VisionToolUtils.InitializeRectangularRoi(this, this.HardwareCamera);
        }

        protected override void InitializeToolResultsDisplay()
        {
            // Adds the bit values of all three ResultIndex entries, enabling edge count, area and
            // result flag in the display mask.
            this.ToolDisplayResults =
                VisionToolUtils.ToBitValue(ResultIndex.iEdgeCount) +
                VisionToolUtils.ToBitValue(ResultIndex.iArea) +
                VisionToolUtils.ToBitValue(ResultIndex.iResultFlag);
        }

        public IVisionTool Clone()
        {
            // The clone shares the source's vision system, log service and camera and gets its own
            // arrays through the property setters. The relative link is resolved again by name,
            // and IsComplete and the results are not copied.
            ClearGrip outTool = new ClearGrip();
            outTool.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            outTool.InitTool();
            outTool.Angle = this.Angle;
            outTool.CameraNumber = this.CameraNumber;
            outTool.EdgeThreshold = (int)this.EdgeThreshold;
            outTool.Height = this.Height;
            outTool.InspectLabel = this.InspectLabel;
            outTool.InspectMax = this.InspectMax;
            outTool.InspectMin = this.InspectMin;
            outTool.InspectType = this.InspectType;
            outTool.MaxResults = this.MaxResults;
            outTool.Name = this.Name;
            outTool.OffsetAngle = this.OffsetAngle;
            outTool.OffsetX = this.OffsetX;
            outTool.OffsetY = this.OffsetY;
            outTool.RelativeToolName = this.RelativeToolName;
            outTool.ShowResults = this.ShowResults;
            outTool.ToolShape = this.ToolShape;
            outTool.Width = this.Width;
            outTool.XPos = this.XPos;
            outTool.YPos = this.YPos;
            outTool.ResultDisplayColor = this.ResultDisplayColor;
            outTool.ResultDisplayScale = this.ResultDisplayScale;
            return outTool;
        }

        /// <summary>
        /// Processes inspection
        /// </summary>
        private void InspectionTest(VisionResult visionResult)
        {
            try
            {
                // Resetting first means an inspection type of NONE leaves status 0 and actual 0.
                visionResult.InspectStatus = 0;
                visionResult.InspectActual = 0;
                if (InspectType == CGInspectType.EDGE_COUNT)
                {
                    float result = visionResult .sData[(int)ResultIndex.iEdgeCount];
                    visionResult.InspectActual = result;
                    // Both comparisons are evaluated because of the non-short-circuit |. With min
                    // 0 and max 100, a count of 150 gives status -1.
                    if (result < InspectMin | result > InspectMax)
                    {
                        visionResult.InspectStatus = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception such as a short sData array is logged and not rethrown, leaving the
                // reset values in the result.
                this.Log(ex);
            }
        }
    }
}
