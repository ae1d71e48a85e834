//REFERENCE ICD - 4.10
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.System;
using ObmeRel.Utils;
using ObmeRel.Tools.Wrappers;
using ObmeRel;

using OperationCodes = ObmeRel.Tools.Wrappers.ComputePointOnLine.iOperate;
using InspectCodes = ObmeRel.Tools.Wrappers.ComputePointOnLine.iInspect;
using SizeCodes = ObmeRel.Tools.Wrappers.ComputePointOnLine.eAsize;
using LabelInspectCodes = ObmeRel.Tools.Wrappers.ComputePointOnLine.sInspect;
using ObmeRel.Tools;



namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Computes the point on a source line closest to a source point.
    /// </summary>
    public class ComputePointOnLine : VisionToolBase, IVisionTool
    {
        #region Private Members

        //Result Object
        private ResultObject oResult = new ResultObject();

        private bool oIsComplete;
        private int oLastResult;

        public IVisionTool oLineTool;
        public IVisionTool oPointTool;
        #endregion

        /// <summary>
        /// Indicates whether a tool has been run
        /// </summary>
        [Browsable(false)]
        public bool IsComplete
        {
            get { return oIsComplete; }
            set { oIsComplete = value; }
        }

        /// <summary>
        /// Returns the result object containing the tool's
        /// measured position and angle
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }


        #region Size Code Mappings

        /// <summary>
        /// Width Size code
        /// </summary>
        [
        Browsable(false),
        Category("2. Region Of Interest"),
        DefaultValue(0),
        Description("Width of Tool")
        ]
        public float Width
        {
            get { return sSize[(int)SizeCodes.oWidth]; }
            set { sSize[(int)SizeCodes.oWidth] = value; }
        }

        /// <summary>
        /// Height Size code
        /// </summary>
        [
        Browsable(false),
        Category("2. Region Of Interest"),
        DefaultValue(0),
        Description("Height of Tool")
        ]
        public float Height
        {
            get { return sSize[(int)SizeCodes.oHeight]; }
            set { sSize[(int)SizeCodes.oHeight] = value; }
        }

        /// <summary>
        /// X coordinate of the tool
        /// </summary>
        [Browsable(false)]
        public override float XPos { get; set; }

        /// <summary>
        /// Y coordinate of the tool
        /// </summary>
        [Browsable(false)]
        public override float YPos { get; set; }

        /// <summary>
        /// Relative Y Position Size code
        /// </summary>
        [
        Browsable(false),
        Category("2. Region Of Interest"),
        DefaultValue(0),
        Description("Relative Y Position")
        ]
        public float RelYpos
        {
            get { return 0; }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Relative X Position Size code
        /// </summary>
        [
        Browsable(false),
        Category("2. Region Of Interest"),
        DefaultValue(0),
        Description("Relative X Position")
        ]
        public float RelXpos
        {
            get { return 0; }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Relative Angle Size code
        /// </summary>
        [
        Browsable(false),
        Category("2. Region Of Interest"),
        DefaultValue(0),
        Description("Relative Angle")
        ]
        public float RelAngle
        {
            get { return 0; }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Rotation angle of the tool
        /// </summary>
        [Browsable(false)]
        public override float Angle { get; set; }
        #endregion

        #region Inspection Code Mappings

        /// <summary>
        /// Min Inspection Threshold code
        /// </summary>
        [
        Category("4. Inspection Settings"),
        DefaultValue(0),
        Description("Inspect Min Value")
        ]
        public float InspectMin
        {
            get { return sIns[(int)LabelInspectCodes.oInsMin]; }
            set { sIns[(int)LabelInspectCodes.oInsMin] = value; }
        }

        /// <summary>
        /// Max Inspection Threshold code
        /// </summary>
        [
        Category("4. Inspection Settings"),
        DefaultValue(0),
        Description("Inspect Max Value")
        ]
        public float InspectMax
        {
            get { return sIns[(int)LabelInspectCodes.oInsMax]; }
            set { sIns[(int)LabelInspectCodes.oInsMax] = value; }
        }


        #endregion

        #region Operation Code Mappings
        /// <summary>
        /// Sets if graphics are displayed and whether they are FRAME or CAMERA referenced
        /// </summary>
        [
        Category("5. Results Settings"),
        DefaultValue(0),
        Description("Show Result Graphics")]
        public VsResultType ShowResults
        {
            get { return (VsResultType)iOpr[(int)OperationCodes.oShowResults]; }
            set { iOpr[(int)OperationCodes.oShowResults] = (int)value; }
        }
        /// <summary>
        /// Sets the color to use when rendering the result markers
        /// </summary>
        [Browsable(true)]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("The color to use when rendering the result markers")]
        public ResultColor ResultDisplayColor { get; set; }

        /// <summary>
        /// The scale factor in which to scale the size of the result markers
        /// </summary>
        [Browsable(true)]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        [Description("The scale for the size of the result")]
        public double ResultDisplayScale { get; set; }


        /// <summary>
        /// Sets X Offset applied to result
        /// </summary>
        [
        Category("5. Results Settings"),
        DefaultValue(0),
        Description("X offset applied to result")
        ]
        public float OffsetX
        {
            get { return sSize[(int)SizeCodes.oXoffset]; }
            set { sSize[(int)SizeCodes.oXoffset] = value; }
        }

        /// <summary>
        /// Sets Y Offset applied to result
        /// </summary>
        [
        Category("5. Results Settings"),
        DefaultValue(0),
        Description("Y offset applied to result")
        ]
        public float OffsetY
        {
            get { return sSize[(int)SizeCodes.oYoffset]; }
            set { sSize[(int)SizeCodes.oYoffset] = value; }
        }

        /// <summary>
        /// Sets Angle Offset applied to result
        /// </summary>
        [
        Category("5. Results Settings"),
        DefaultValue(0),
        Description("Angle offset applied to result")
        ]
        public float OffsetAngle
        {
            get { return sSize[(int)SizeCodes.oAngleOffset]; }
            set { sSize[(int)SizeCodes.oAngleOffset] = value; }
        }


        /// <summary>
        /// Maximum Number of requested results
        /// </summary>
        [
        Browsable(false),
        Category("5. Results Settings"),
        DefaultValue(0),
        Description("Maximum number of requested results")
        ]
        public int MaxResults
        {
            get { return iOpr[(int)OperationCodes.oMaxResults]; }
            set { iOpr[(int)OperationCodes.oMaxResults] = value; }
        }

        /// <summary>
        /// Output result if results not found
        /// </summary>
        [
        Browsable(true),
        Category("5. Results Settings"),
        DefaultValue(0),
        Description("Output result if not found")
        ]
        public bool ResultOnNotFound
        {
            get { return NumberUtils.ConvertToBoolean(iOpr[(int)OperationCodes.oResultOnNotFound]); }
        }
        #endregion

        /// <summary>
        /// Returns the relative tool list
        /// from the SourceToolName
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                //create a new array list
                ArrayList tl = new ArrayList();

                //add the tools to list
                if (oLineTool != null) tl.Add(oLineTool);
                if (oPointTool != null) tl.Add(oPointTool);

                //return the array
                return tl;
            }
        }

        /// <summary>
        /// Runs the tool but does not show any graphics
        /// </summary>
        /// <param name="oMode">Operation mode<br/>
        /// VsOrganizeMode: initializes tool but does not process image<br/>
        /// VsCalibrationMode: Runs tool setup for auto-calibration device.<br/>
        /// VsInspectionMode: Full motion set processes image and saves results<br/>
        /// VsSingleShot: Short motion set acquires image and tests for a single pattern match<br/>
        /// VsFindMode: Full Motion set test, but used when actually searching for a pattern<br/>
        /// VrTestMode: Test mode for application development
        /// </param>
        /// <param name="rMode">Return mode<br/>
        /// VsReturnOne: Returns only one result<br/>
        /// VsReturnAll: Returns all passing scores<br/>
        /// </param>
        /// <param name="isRemote">Indicates remote execution</param>
        /// <returns>number of location found or error.<br/>
        /// </returns>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            //check if tool is run already
            if (IsComplete)
            {
                // Each run is cached: once IsComplete is set, later calls in the same cycle return
                // the previous result without rerunning the linked tools or rebuilding Result.
                // ClearLinks resets the flag.
                return oLastResult;
            }

            //initialize result message
            iOpr[(int)OperationCodes.oResultOnNotFound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);
            //initialize results
            this.Result.Results.Clear();

            //run tool links
            if (oLineTool != null)
            {
                // Organize mode asks the linked tools for one result each. Every other mode asks
                // for all results, so they can be paired by index.
                if (oMode == OperationMode.VsOrganizeMode)
                {
                    oLineTool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oLineTool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }
            }
            if (oPointTool != null)
            {
                if (oMode == OperationMode.VsOrganizeMode)
                {
                    oPointTool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oPointTool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }
            }

            //initialize local variables
            Geometry oG;
            int i;

            //test if not inspectionResult
            if (oLineTool == null || oPointTool == null)
            {
                //initialize global output and return if not oResultOnNotFound
                if (ResultOnNotFound)
                {
                    VisionResult r = new VisionResult();
                    r.Xpos = XPos;
                    r.Ypos = YPos;
                    r.Theta = Angle;
                    r.InspectStatus = NumberUtils.ConvertToInteger(true);
                    // Here the placeholder sits at the tool's own position. The code returns 0 and
                    // does not set IsComplete, so the next Doit runs everything again.
                    r.ObjectErrorCode = -4024;
                    this.Result.Results.Add(r);
                }

                return 0;
            }

            //check line and point tool final result
            if (oLineTool.Result.ResultCount == 0 || oPointTool.Result.ResultCount == 0)
            {
                //initialize global output and return if not oResultOnNotFound
                if (ResultOnNotFound)
                {
                    VisionResult r = new VisionResult();
                    r.Xpos = XPos;
                    r.Ypos = YPos;
                    r.Theta = Angle;
                    r.InspectStatus = NumberUtils.ConvertToInteger(true);
                    r.ObjectErrorCode = -4024;
                    this.Result.Results.Add(r);
                }
                return 0;
            }

            //instantiate variables
            oG = new Geometry();
            // Line and point results are paired by index, both 1-based through ResultSelect. Line
            // result i is always paired with point result i, never with the nearest point. Extra
            // point results beyond the line count are ignored.
            for (i = 1; i <= oLineTool.Result.ResultCount; i++)
            {
                //initialize and select result index
                oLineTool.Result.ResultSelect = i;

                //stop when there are fewer point results than line results
                if (oPointTool.Result.ResultCount < i)
                {
                    // When there are more line results than point results, the loop stops at the
                    // first line result with no partner. The remaining line results produce
                    // nothing, even when ResultOnNotFound is set.
                    break;
                }

                // ResultSelect must be set on both tools before their Result* accessors are read.
                // Otherwise those accessors return whichever index was selected last.
                oPointTool.Result.ResultSelect = i;

                //check intersection results
                if (oLineTool.Result.ResultErrorCode == -4024 || oPointTool.Result.ResultErrorCode == -4024)
                {
                    if (ResultOnNotFound)
                    {
                        VisionResult r = new VisionResult();
                        r.Xpos = oLineTool.Result.ResultXPos;
                        r.Ypos = oLineTool.Result.ResultYPos;
                        r.Theta = oLineTool.Result.ResultAngle;
                        r.ObjectID = oLineTool.Result.ObjectID;
                        // ObjectIndex is 0-based, while the loop index i is 1-based.
                        r.ObjectIndex = i - 1;
                        r.sData = new float[1];
                        r.iData = new int[1];
                        r.InspectStatus = NumberUtils.ConvertToInteger(true);
                        // sIns[oInsActual] has not been refreshed for this pair at this point. It
                        // still holds the value from the previous InspectionTest call, or from an
                        // earlier run.
                        r.InspectActual = sIns[(int)LabelInspectCodes.oInsActual];
                        r.ObjectErrorCode = -4024;
                        this.Result.Results.Add(r);
                    }
                    continue;
                }

                double[,] CornerPoints = new double[2, 2];
                double[] TestPoint = new double[2];
                double[] CPoint = new double[2];

                TestPoint[0] = oPointTool.Result.ResultXPos;
                TestPoint[1] = oPointTool.Result.ResultYPos;

                // The line tool gives a single anchor point and an angle, so it is widened here
                // into two points on the line, which is the form PointLine takes. The foot of the
                // perpendicular from TestPoint lands in CPoint.
                PointsFromLineDef(oLineTool.Result.ResultXPos, oLineTool.Result.ResultYPos, oLineTool.Result.ResultAngle, out CornerPoints);
                oG.PointLine(TestPoint, CornerPoints, out CPoint);

                //initialize global variables
                oLastResult = 0;

                //clear inspection values
                iIns[(int)InspectCodes.oInsStt] = 0;

                //test for inspection
                InspectionTest(out iIns[(int)InspectCodes.oInsStt]);

                //apply global results if passing
                if (oLastResult == 0)
                {
                    //create new vision result object
                    VisionResult r = new VisionResult();

                    //initialize object offset
                    if (OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0)
                    {
                        PointF offsetPos = CoordinateUtils.vsGetWorldPosition(new VisionResult { Xpos = CPoint[0], Ypos = CPoint[1], Theta = oLineTool.Result.ResultAngle },
                                                                                       OffsetX, OffsetY);
                        r.Xpos = offsetPos.X;
                        r.Ypos = offsetPos.Y;
                        r.Theta = oLineTool.Result.ResultAngle + OffsetAngle;
                        r.InspectActual = sIns[(int)LabelInspectCodes.oInsActual];
                    }
                    else
                    {
                        //set result parameters
                        r.Xpos = CPoint[0];
                        r.Ypos = CPoint[1];
                        // The output angle is always the line tool's angle and never the point
                        // tool's angle.
                        r.Theta = oLineTool.Result.ResultAngle;
                        r.InspectActual = sIns[(int)LabelInspectCodes.oInsActual];
                    }
                    r.sData = new float[1];
                    r.iData = new int[1];
                    r.ObjectID = oLineTool.Result.ObjectID;
                    r.ObjectIndex = i - 1;
                    r.InspectStatus = iIns[(int)InspectCodes.oInsStt];
                    this.Result.Results.Add(r);
                }
            }


            //flag tool as complete and return result
            IsComplete = true;
            // oLastResult is 0 whenever a pair was processed. If every pair was skipped it keeps
            // its value from an earlier run, unless ClearLinks in VsRunMode cleared it.
            return oLastResult;
        }

        /// <summary>
        /// Clears values of all outputs and flags calculation required for next doit.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            //clear the completed flag
            IsComplete = false;

            if (oLineTool != null)
            {
                // In organize mode only the completion flags are cleared, so the current results
                // stay visible. Run mode also empties Result and recurses into the linked tool's
                // own ClearLinks.
                switch (Mode)
                {
                    case (OperationMode.VsOrganizeMode):
                        //clear the completed flag
                        oLineTool.IsComplete = false;
                        break;
                    case OperationMode.VsRunMode:
                        this.Result.Results.Clear();
                        oLastResult = 0;
                        oLineTool.ClearLinks(Mode);
                        break;
                    default:
                        break;
                }
            }
            if (oPointTool != null)
            {
                switch (Mode)
                {
                    case (OperationMode.VsOrganizeMode):
                        //clear the completed flag
                        oPointTool.IsComplete = false;
                        break;
                    case OperationMode.VsRunMode:
                        this.Result.Results.Clear();
                        oLastResult = 0;
                        oPointTool.ClearLinks(Mode);
                        break;
                    default:
                        break;
                }
            }
            return 0;
        }

        /// <summary>
        /// Clears configurable tool
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            //clear entity
            if (vsTool == oLineTool) oLineTool = null;
            // Both fields are checked separately, so one tool that serves as both the line source
            // and the point source is unlinked from both.
            if (vsTool == oPointTool) oPointTool = null;

            return 0;
        }

        /// <summary>
        /// Sets the Vision System and LogService object handle for the Vision Tool,
        /// also sets the Camera list for the current System
        /// </summary>
        /// <param name="visionSystem">The Vision System object.</param>
        /// <param name="logService">The Log Manager object.</param>
        /// <param name="cameraNumber">The Camera Number for this instance of the tool.</param>
        public override void InitializeHandles(VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            //initialize handles
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            //declare result as global
            Result.Results = new ArrayList();
        }

        /// <summary>
        /// Initializes core tool settings on class instantiation
        /// </summary>
        public int InitTool()
        {
            return 0;
        }

        /// <summary>
        /// Initializes default tool property settings
        /// </summary>
        public void InitToolProperties()
        {
            // The value 4 is written as a raw code into the show-results slot.
            iOpr[(int)OperationCodes.oShowResults] = 4;
            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);
        }

        /// <summary>
        /// Creates an independent copy of the tool
        /// </summary>
        /// <returns>cloned tool</returns>
        public IVisionTool Clone()
        {
            //initialize clone properties
            ComputePointOnLine clone = new ComputePointOnLine();
            //set handles
            clone.InitializeHandles(VisionSystem, LogService, CameraNumber);
            //initialize class
            clone.InitTool();
            clone.Name = Name;
            clone.Angle = Angle;
            clone.CameraNumber = CameraNumber;
            clone.Height = Height;
            clone.InspectLabel = InspectLabel;
            clone.InspectType = InspectType;
            clone.InspectMax = InspectMax;
            clone.InspectMin = InspectMin;
            clone.MaxResults = MaxResults;
            clone.OffsetAngle = OffsetAngle;
            clone.OffsetX = OffsetX;
            clone.OffsetY = OffsetY;
            // RelAngle, RelXpos and RelYpos always read as 0 and ignore assignment, so these three
            // copies have no effect.
            clone.RelAngle = RelAngle;
            clone.RelXpos = RelXpos;
            clone.RelYpos = RelYpos;
            clone.ShowResults = ShowResults;
            clone.ToolShape = ToolShape;
            clone.Width = Width;
            clone.XPos = XPos;
            clone.YPos = YPos;
            // The relative tools are linked by name, so the clone goes through the same
            // GetRelativeTool lookup. The lookup has to succeed in the clone's context for the
            // link to be kept.
            clone.SourceLineName = SourceLineName;
            clone.SourcePointName = SourcePointName;
            clone.ResultDisplayColor = ResultDisplayColor;
            clone.ResultDisplayScale = ResultDisplayScale;

            return clone;
        }

        #region Category Arguments

        /// <summary>
        /// Sets SourceLine on which to find the location of the shape.
        /// </summary>
        [
        Category("3. Operation"),
        DefaultValue(""),
        Description("Select a tool source for the line.")
        ]
        public string SourceLineName
        {
            get { return GetRelativeToolName(oLineTool); }
            set
            {
                //initialize relative tool
                oLineTool = null;

                //get relative tool
                IVisionTool tool = GetRelativeTool(value);

                //set tool relative to position and angle
                if (tool != null)
                {
                    //cache base values to avoid glomming
                    double posX = this.XPos;
                    double posY = this.YPos;
                    double angle = this.Angle;

                    //initialize relative tool
                    oLineTool = tool;

                    //set position and angle relative to base pattern
                    this.XPos = (float)posX;
                    this.YPos = (float)posY;
                    this.Angle = (float)angle;

                }
            }
        }

        /// <summary>
        /// Sets SourcePoint on which to find the location of the shape.
        /// </summary>
        [
        Category("3. Operation"),
        DefaultValue(""),
        Description("Select a tool source for the point.")
        ]
        public string SourcePointName
        {
            get { return GetRelativeToolName(oPointTool); }
            set
            {
                //initialize relative tool
                oPointTool = null;

                //get relative tool
                IVisionTool tool = GetRelativeTool(value);

                //set tool relative to position and angle
                if (tool != null)
                {
                    //cache base values to avoid glomming
                    double posX = this.XPos;
                    double posY = this.YPos;
                    double angle = this.Angle;

                    //initialize relative tool
                    oPointTool = tool;

                    //set position and angle relative to base pattern
                    this.XPos = (float)posX;
                    this.YPos = (float)posY;
                    this.Angle = (float)angle;

                }
            }
        }

        #endregion


        #region Inspection Code Mapping

        /// <summary>
        /// Enumeration of available inspection routines
        /// </summary>
        public enum CPInspectType
        {
            /// <summary>
            /// No Inspection
            /// </summary>
            NONE = 0,
            /// <summary>
            /// Results angle
            /// </summary>
            RESULT_ANGLE = 1
        }

        /// <summary>
        /// Inspection Type Code
        /// </summary>
        [
        Category("4. Inspection Settings"),
        DefaultValue(0),
        Description("Inspect Type")
        ]
        public CPInspectType InspectType
        {
            get { return (CPInspectType)iIns[(int)InspectCodes.oInsType]; }
            set { iIns[(int)InspectCodes.oInsType] = (int)value; }
        }

        /// <summary>
        /// Sets Type of string to include in label
        /// </summary>
        [
        Category("4. Inspection Settings"),
        DefaultValue(0),
        Description("Inspect Label Type")
        ]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)InspectCodes.oInsLabelType]; }
            set { iIns[(int)InspectCodes.oInsLabelType] = (int)value; }
        }

        /// <summary>
        /// Returns inspection status
        /// </summary>
        [
        Category("4. Inspection Settings"),
        DefaultValue(0),
        Description("Inspect Status")
        ]
        public string InspectPassed
        {
            get
            {
                // An inspection type of 0 reports N/A whatever the stored status is. Otherwise a
                // status of 0 means Pass and any other value means Fail.
                if (iIns[(int)InspectCodes.oInsType] == 0) return "N/A";
                if (iIns[(int)InspectCodes.oInsStt] == 0) return "Pass";
                return "Fail";
            }
        }

        /// <summary>
        /// Returns inspection Actual
        /// </summary>
        [
        Category("4. Inspection Settings"),
        DefaultValue(0),
        Description("Inspect Actual Result")
        ]
        public string InspectActual
        {
            get
            {

                return sIns[(int)LabelInspectCodes.oInsActual].ToString();

            }
        }

        #endregion

        #region Code Mapping Arrays

        /// <summary>
        /// The enum codes index these arrays: eAsize uses indices 0 to 10 of the 21 slots in sSize,
        /// and sInspect and iInspect each use 0 to 2 of their 11 slots.
        /// </summary>
        private float[] sSize = new float[21];
        private float[] sIns = new float[11];
        private int[] iIns = new int[11];
        private int[] iOpr = new int[11];
        /// <summary>
        /// Enumeration for each size codes in the sSize array.
        /// </summary>
        public enum eAsize
        {
            /// <summary>
            /// X position of the tool.
            /// </summary>
            oXpos,
            /// <summary>
            /// Y position of the tool.
            /// </summary>
            oYpos,
            /// <summary>
            /// width of the tool.
            /// </summary>
            oWidth,
            /// <summary>
            /// Height of the tool.
            /// </summary>
            oHeight,
            //Angle of tool (CCW Positive)
            oAngle,
            /// <summary>
            /// Relative X position of the tool.
            /// </summary>
            oRelXpos,
            /// <summary>
            /// Relative Y position of the tool.
            /// </summary>
            oRelYpos,
            /// <summary>
            /// Relative Angle of the tool
            /// </summary>
            oRelAngle,
            /// <summary>
            /// X position offset of the result.
            /// </summary>
            oXoffset,
            /// <summary>
            /// Y position offset of the result
            /// </summary>
            oYoffset,
            /// <summary>
            /// Rotational offset of the result
            /// </summary>
            oAngleOffset,
        }

        /// <summary>
        /// Enumeration for the inspect type codes in the iIns array.
        /// </summary>
        public enum iInspect
        {
            /// <summary>
            /// Type of Inspection test
            /// </summary>
            oInsType,
            /// <summary>
            /// Type of Inspection label to return
            /// </summary>
            oInsLabelType,
            /// <summary>
            /// Status returned from test
            /// </summary>
            oInsStt,

        }

        /// <summary>
        /// Enumeration for the operation mode and type codes in the iOpr array.
        /// </summary>
        public enum iOperate
        {

            /// <summary>
            /// These codes index iOpr, which has 11 slots. oResultMode is 5, so the codes after it
            /// take 6, 7 and 8.
            /// </summary>
            oCamera = 0,
            oResultMode = 5,
            /// <summary>
            /// Show Results
            /// </summary>
            oShowResults,
            /// <summary>
            /// Maximum number of results
            /// </summary>
            oMaxResults,
            /// <summary>
            /// Output result if not found 
            /// </summary>
            oResultOnNotFound

        }

        /// <summary>
        /// Enumeration for the inspection limits in the sIns array.
        /// </summary>
        public enum sInspect
        {
            /// <summary>
            /// Inspection low limit
            /// </summary>
            oInsMin,
            /// <summary>
            /// Inspection high limit
            /// </summary>
            oInsMax,
            /// <summary>
            /// Inspection actual value
            /// </summary>
            oInsActual,
        }
        #endregion

        public ComputePointOnLine()
        {
            this.ImageBufferAccessType = ImageBufferType.None;
            this.ToolShape = Shape.Line;
            // Results are reported in the FRAME reference by default, and display scale starts at
            // 1.
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1.0;
        }

        #region Internal methods
        
        /// <summary>
        /// Tests and sets internal variable for inspection results based on user inputs
        /// </summary>
        /// <param name="InspectionResult">Reference to the inspection test result</param>
        private void InspectionTest(out int InspectionResult)
        {
            //initialize local variables
            InspectionResult = 0;
            double LabelVal;

            try
            {
                //initialize global variable
                sIns[(int)LabelInspectCodes.oInsActual] = 0;

                //inspect tool
                //select tool type
                switch (iIns[(int)InspectCodes.oInsType])
                {
                    case (int)CPInspectType.RESULT_ANGLE:
                        //assign global variable
                        sIns[(int)LabelInspectCodes.oInsActual] = oLineTool.Result.ResultAngle;

                        //initialize loval variable
                        LabelVal = sIns[(int)LabelInspectCodes.oInsActual];

                        //test inspection
                        if (LabelVal < InspectMin || LabelVal > InspectMax)
                        {
                            InspectionResult = -1;
                        }
                        break;
                }

            }
            catch (Exception eDiag)
            {
                // An exception is logged, and the result keeps whatever value had been assigned
                // before the throw.
                Log(eDiag);
            }



        }


        private void PointsFromLineDef(float LineX, float LineY, float LineAngle, out double[,] Points)
        {

            Matrix m = new Matrix();
            PointF pt1 = new PointF(LineX, LineY);
            // System.Drawing.Drawing2D.Matrix.RotateAt takes degrees, so LineAngle is treated as
            // degrees and the rotation is about the anchor point, which leaves that point fixed.
            m.RotateAt(LineAngle, pt1);

            PointF[] pt2 = new PointF[1];
            // This second point starts 10 units along +X from the anchor and is then rotated by
            // the line angle. For example, an anchor at (100, 50) with angle 90 gives about (100,
            // 60), so the two points define the line's direction. Any nonzero length would give
            // the same line.
            pt2[0].X = LineX + 10;
            pt2[0].Y = LineY;
            m.TransformPoints(pt2);

            //output line using two points
            Points = new double[2, 2];
            Points[0, 0] = LineX;
            Points[0, 1] = LineY;
            Points[1, 0] = pt2[0].X;
            Points[1, 1] = pt2[0].Y;
            // Matrix is IDisposable. Reset only sets it back to identity and does not release it.
            m.Reset();
        }
        #endregion
    }
}
