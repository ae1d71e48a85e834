/*
 * Computes a line from the results of two source tools. For each pair of results with the same
 * index, it takes the point 1 and point 2 positions, gets the line angle in degrees with Atan2,
 * and can shift the origin by configured offsets. Each line is stored as a VisionResult whose
 * sData keeps both raw endpoints. Doit runs both sources first (one result in teach mode, all
 * results otherwise), then pairs their results until either source runs out. IsComplete caches the
 * status so repeated Doit calls in one cycle reuse it, and ClearLinks resets that flag and passes
 * the reset on to the sources. Settings live in small float and int arrays indexed by the nested
 * enums, and the properties read and write those slots.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Ralvenia.Common.Core.Util;
using ObmeRel.System;
using ObmeRel.Utils;
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Remoting;
using Ralvenia.Common.Core.Logging;


namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// A derived tool that never reads an image itself (the constructor sets the buffer type to
    /// None). Everything it produces comes from the selected results of oPoint1Tool and
    /// oPoint2Tool.
    /// </summary>
    public class ComputedLine : VisionToolBase, IVisionTool, IDisposable
    {
        #region "Definitions..."

        // Result Index Definition.
        public enum ResultIndex
        {
            /// <summary>
            /// These values serve as bit positions when InitializeToolResultsDisplay builds the
            /// ToolDisplayResults mask.
            /// </summary>
            iResultFlag = 0,
            sRMS = 1,
            iNumEdgesFound = 2,
            iNumEdgesUsed = 3,
        }

        // Integer Array Size Definition.
        public enum eAsize
        {
            /// <summary>
            /// Slots of sSize, which has 21 entries. This class reads and writes Width, Height and
            /// the three offset slots.
            /// </summary>
            oXpos = 0,
            oYpos = 1,
            oWidth = 2,
            oHeight = 3,
            oAngle = 4,
            oRelXpos = 5,
            oRelYpos = 6,
            oRelAngle = 7,
            oXoffset = 8,
            oYoffset = 9,
            oAngleOffset = 10
        }

        // Inspection Integer Array Definition.
        public enum iInspect
        {
            /// <summary>
            /// Slots of iIns. After Doit, oInsStt holds vsSuccess or vsFailure for the most recent
            /// line processed.
            /// </summary>
            oInsType = 0,
            oInsLabelType = 1,
            oInsStt = 2
        }

        // Operation Integer Array Definition.
        public enum iOperate
        {
            /// <summary>
            /// Slots of iOpr. The values are not contiguous, so iOpr needs at least nine entries
            /// for oResultOnNotFound at index 8; it has eleven.
            /// </summary>
            oCamera = 0,
            oResultMode = 5,
            oShowResults = 6,
            oMaxResults = 7,
            oResultOnNotFound = 8
        }

        // Inspection Real Array Definition.
        public enum sInspect
        {
            /// <summary>
            /// Slots of sIns. oInsActual holds the value that InspectionTest measured last.
            /// </summary>
            oInsMin = 0,
            oInsMax = 1,
            oInsActual = 2
        }

        #endregion "Definitions..."

        #region "Constants..."

        // Computed Line Parameter
        private const int specialData_Point1X = 0;
        /// <summary>
        /// Together with Point1X at 0, these give the layout of the four-float sData array on each
        /// line result: point 1 X and Y, then point 2 X and Y.
        /// </summary>
        private const int specialData_Point1Y = 1;
        private const int specialData_Point2X = 2;
        private const int specialData_Point2Y = 3;

        // Result error code for a missing source result.
        private const int resultErr_NoMatch = -4024;

        #endregion "Constants..."

        #region "Enumerators..."

        /// <summary>
        /// Computed line tool inspection type.
        /// </summary>
        public enum CLInspectType
        {
            /// <summary>
            /// InspectionTest acts only on RESULT_ANGLE; with NONE no limits are checked.
            /// </summary>
            NONE = 0,
            RESULT_ANGLE = 1
        }

        #endregion "Enumerators..."

        #region "Variables..."

        // Operation Variables.
        private int oLastResult = 0;
        /// <summary>
        /// oLastResult is what Doit returns when IsComplete is already set. oIsComplete is set at
        /// the end of a full Doit pass and cleared by ClearLinks.
        /// </summary>
        private bool oIsComplete = false;

        // Relative Tool Variables.
        public IVisionTool oPoint1Tool = null;
        /// <summary>
        /// Sources of the two endpoints. They are normally set through SourcePoint1Name and
        /// SourcePoint2Name, and ClearRelTool sets them back to null.
        /// </summary>
        public IVisionTool oPoint2Tool = null;

        // Object Variables
        private IVisionTool[] oVt = new IVisionTool[1];
        /// <summary>
        /// Doit empties Results at the start of each uncached pass and refills it.
        /// InitializeHandles replaces the list with a new ArrayList.
        /// </summary>
        private ResultObject oResult = new ResultObject();

        // Tool Variables.
        private float[] sSize = new float[21];
        /// <summary>
        /// Backing storage for the properties, indexed by eAsize, sInspect, iInspect and iOperate
        /// respectively.
        /// </summary>
        private float[] sIns = new float[11];
        private int[] iIns = new int[11];
        private int[] iOpr = new int[11];

        #endregion "Variables..."

        #region "Properties..."

        /// <summary>
        /// Gets or sets the flag that determines if the tool has already been processed.
        /// </summary>
        [Browsable(false)]
        public bool IsComplete
        {
            get { return oIsComplete; }
            set { oIsComplete = value; }
        }

        /// <summary>
        /// Gets or sets the tool results.
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }

        /// <summary>
        /// Gets or sets the width of the tool.
        /// </summary>
        [Browsable(false), Description("Width of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Width
        {
            get { return sSize[(int)eAsize.oWidth]; }
            set { sSize[(int)eAsize.oWidth] = value; }
        }

        /// <summary>
        /// Gets or sets the height of the tool.
        /// </summary>
        [Browsable(false), Description("Height of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Height
        {
            get { return sSize[(int)eAsize.oHeight]; }
            set { sSize[(int)eAsize.oHeight] = value; }
        }

        /// <summary>
        /// Gets or sets the X Position of the tool.
        /// </summary>
        [Browsable(false)]
        public override float XPos { get; set; }

        /// <summary>
        /// Gets or sets the Y Position of the tool.
        /// </summary>
        [Browsable(false)]
        public override float YPos { get; set; }

        /// <summary>
        /// Gets or sets the tool's relative Y position to that a selected area's Y position.
        /// </summary>
        [Browsable(false), Description("Relative Y Position"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float RelYpos
        {
            // Reads as zero and discards any assigned value; RelXpos and RelAngle below behave the
            // same way.
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the tool's relative X position to that a selected area's X position.
        /// </summary>
        [Browsable(false), Description("Relative X Position"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float RelXpos
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the tool's relative angle to that a selected area's angle.
        /// </summary>
        [Browsable(false), Description("Relative Angle"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float RelAngle
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the angle of the tool.
        /// </summary>
        [Browsable(false)]
        public override float Angle { get; set; }

        /// <summary>
        /// Gets or sets the inspection minimum value.
        /// </summary>
        [Description("Inspect Min Value"), Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMin
        {
            get { return sIns[(int)sInspect.oInsMin]; }
            set { sIns[(int)sInspect.oInsMin] = value; }
        }

        /// <summary>
        /// Gets or sets the inspection maximum value.
        /// </summary>
        [Description("Inspect Max Value"), Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMax
        {
            get { return sIns[(int)sInspect.oInsMax]; }
            set { sIns[(int)sInspect.oInsMax] = value; }
        }

        /// <summary>
        /// Gets or sets the flag that determines if the tool displays its results graphically or not.
        /// </summary>
        [Description("Show Result Graphics"), Category("5. Results Settings"), DefaultValue(0)]
        public VsResultType ShowResults
        {
            // Stored as an int in the oShowResults slot and cast back to VsResultType on read.
            get { return (VsResultType)iOpr[(int)iOperate.oShowResults]; }
            set { iOpr[(int)iOperate.oShowResults] = (int)value; }
        }

        /// <summary>
        /// The color to render the result
        /// </summary>
        [Browsable(true), Description("The color to use when rendering the result markers"), Category("5. Results Settings"), DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        /// <summary>
        /// The scale factor for the size of the result
        /// </summary>
        [Browsable(true), Description("The scale for the size of the result"), Category("5. Results Settings"), DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        [Description("X offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetX
        {
            get { return sSize[(int)eAsize.oXoffset]; }
            set { sSize[(int)eAsize.oXoffset] = value; }
        }

        [Description("Y offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetY
        {
            get { return sSize[(int)eAsize.oYoffset]; }
            set { sSize[(int)eAsize.oYoffset] = value; }
        }

        [Description("Angle offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetAngle
        {
            get { return sSize[(int)eAsize.oAngleOffset]; }
            set { sSize[(int)eAsize.oAngleOffset] = value; }
        }

        /// <summary>
        /// Gets or sets the maximum number of requested results to return.
        /// </summary>
        [Browsable(false), Description("Maximum number of requested results"), Category("5. Results Settings"), DefaultValue(0)]
        public int MaxResults
        {
            get { return iOpr[(int)iOperate.oMaxResults]; }
            set { iOpr[(int)iOperate.oMaxResults] = value; }
        }

        /// <summary>
        /// Gets or sets the flag that determines if results are provided if nothng is found.
        /// </summary>
        [Browsable(true), Description("Output result if not found"), Category("5. Results Settings"), DefaultValue(0)]
        public bool ResultOnNotFound
        {
            // Has no setter. Doit overwrites its slot from VisionConstants.vsResultOnNotFound at
            // the start of every uncached pass, so the value follows that constant.
            get { return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotFound]); }
        }

        /// <summary>
        /// Gets the tools relative to this tool (including itself).
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                // A new list is built on every read, with point 1 before point 2. Null sources are
                // left out, this tool is not added, and a tool used for both points appears twice.
                ArrayList list = new ArrayList();

                if (oPoint1Tool != null)
                    list.Add(oPoint1Tool);

                if (oPoint2Tool != null)
                    list.Add(oPoint2Tool);

                return list;
            }
        }

        #endregion "Properties..."

        #region "Methods..."

        /********************************
        * Tool Process Functions...
        *******************************/
        #region "Tool Process Functions..."

        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // Within one cycle, a second call skips all work and returns the earlier status,
            // leaving Result as it was.
            if (IsComplete)
                return oLastResult;

            // Refreshed before any early return, so the placeholder checks below see the current
            // setting.
            iOpr[(int)iOperate.oResultOnNotFound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);
            // Each pass starts with an empty list, so lines from an earlier cycle are never mixed
            // with new ones.
            Result.Results.Clear();

            // Teach mode asks each source for a single result, and other modes ask for all of
            // them. The sources may answer from their own IsComplete cache.
            if (oPoint1Tool != null)
            {
                if (oMode == OperationMode.VsTeachMode)
                    oPoint1Tool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                else
                    oPoint1Tool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);
            }

            if (oPoint2Tool != null)
            {
                if (oMode == OperationMode.VsTeachMode)
                    oPoint2Tool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                else
                    oPoint2Tool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);
            }

            // With a source missing, no line is computed. At most one placeholder is added at this
            // tool's own position, flagged NoMatch, and vsSuccess is returned. IsComplete stays
            // false on this path, so the next Doit tries again.
            if (oPoint1Tool == null || oPoint2Tool == null)
            {
                if (ResultOnNotFound)
                {
                    var thisResult = new VisionResult()
                    {
                        Xpos = this.XPos,
                        Ypos = this.YPos,
                        Theta = this.Angle,
                        InspectStatus = NumberUtils.ConvertToInteger(true),
                        ObjectErrorCode = resultErr_NoMatch
                    };

                    Result.Results.Add(thisResult);
                }

                return VisionConstants.vsSuccess;
            }

            // The same handling applies when either source ran but found nothing.
            if (oPoint1Tool.Result.ResultCount == 0 || oPoint2Tool.Result.ResultCount == 0)
            {
                if (ResultOnNotFound)
                {
                    var thisResult = new VisionResult()
                    {
                        Xpos = this.XPos,
                        Ypos = this.YPos,
                        Theta = this.Angle,
                        InspectStatus = NumberUtils.ConvertToInteger(true),
                        ObjectErrorCode = resultErr_NoMatch
                    };

                    Result.Results.Add(thisResult);
                }

                return VisionConstants.vsSuccess;
            }

            // Calculate the line based on the source results.
            int pCount;
            int iResult;

            // Result i of point 1 is paired with result i of point 2, counting from 1. For
            // example, with 3 point-1 results and 2 point-2 results, lines are made for indexes 1
            // and 2, and the loop breaks at 3. Extra point-2 results are never reached, because
            // the bound is point 1's count.
            for (iResult = 1, pCount = oPoint1Tool.Result.ResultCount; iResult <= pCount; iResult++)
            {
                // Select point 1.
                oPoint1Tool.Result.ResultSelect = iResult;

                // Exit when we don't have two points for the line.
                if (oPoint2Tool.Result.ResultCount < iResult)
                    break;

                // Select point 2.
                oPoint2Tool.Result.ResultSelect = iResult;

                // If either selected source result is a NoMatch, no line is computed for this
                // index. A placeholder may be recorded at point 1's position, and its
                // InspectActual carries whatever the previous inspection left in sIns.
                if (oPoint1Tool.Result.ResultErrorCode == resultErr_NoMatch ||
                    oPoint2Tool.Result.ResultErrorCode == resultErr_NoMatch)
                {
                    if (ResultOnNotFound)
                    {
                        var thisResult = new VisionResult()
                        {
                            Xpos = oPoint1Tool.Result.ResultXPos,
                            Ypos = oPoint1Tool.Result.ResultYPos,
                            Theta = oPoint1Tool.Result.ResultAngle,
                            ObjectID = oPoint1Tool.Result.ObjectID,
                            ObjectIndex = iResult - 1,
                            sData = new float[4],
                            iData = new int[1],
                            InspectStatus = NumberUtils.ConvertToInteger(true),
                            InspectActual = sIns[(int)sInspect.oInsActual],
                            ObjectErrorCode = resultErr_NoMatch
                        };

                        Result.Results.Add(thisResult);
                    }
                    // Skipping rather than breaking keeps later ObjectIndex values aligned with
                    // the source result indexes.
                    continue;
                }

                // Get the coordinates for two points.
                double X1 = oPoint1Tool.Result.ResultXPos;
                double Y1 = oPoint1Tool.Result.ResultYPos;
                double X2 = oPoint2Tool.Result.ResultXPos;
                double Y2 = oPoint2Tool.Result.ResultYPos;

                // Computer line angle.
                double Angle = Math.Atan2(Y2 - Y1, X2 - X1) * (180 / Math.PI);

                // The angle above is in degrees in the range -180 to 180. For example, (0,0) to
                // (10,10) gives 45, and (10,0) to (0,0) gives 180. Identical points give 0,
                // because Atan2(0,0) is 0.
                oLastResult = VisionConstants.vsSuccess;

                // Status is reset to success for every pair, so a failure from an earlier line
                // does not carry over. InspectionTest may then set it to failure.
                iIns[(int)iInspect.oInsStt] = VisionConstants.vsSuccess;

                if (oLastResult == VisionConstants.vsSuccess)
                {
                    // Fill the value pack and perform measurement.
                    var thisResult = new VisionResult();
                    // If any offset is non-zero, point 1 with the line angle is passed as the
                    // reference frame to vsGetWorldPosition along with OffsetX and OffsetY.
                    // OffsetAngle is added to the angle directly, in degrees. If only OffsetAngle
                    // is set, the position still goes through that call with zero X and Y offsets.
                    if (sSize[(int)eAsize.oXoffset] != 0 || sSize[(int)eAsize.oYoffset] != 0 || sSize[(int)eAsize.oAngleOffset] != 0)
                    {
                        var output = CoordinateUtils.vsGetWorldPosition(new VisionResult()
                        {
                            Xpos = X1,
                            Ypos = Y1,
                            Theta = Angle
                        }, (double)OffsetX, (double)OffsetY);

                        thisResult.Xpos = output.X;
                        thisResult.Ypos = output.Y;
                        thisResult.Theta = Angle + OffsetAngle;
                    }
                    else
                    {
                        // With no offsets, the line origin is point 1 and the angle is used
                        // unchanged.
                        thisResult.Xpos = X1;
                        thisResult.Ypos = Y1;
                        thisResult.Theta = Angle;
                    }

                    // sData keeps both raw endpoints as floats, before any offset is applied.
                    // iData gets one slot, which stays zero here.
                    thisResult.sData = new float[4];
                    thisResult.iData = new int[1];
                    thisResult.ObjectID = oPoint1Tool.Result.ObjectID;
                    thisResult.sData[specialData_Point1X] = (float)X1;
                    thisResult.sData[specialData_Point1Y] = (float)Y1;
                    thisResult.sData[specialData_Point2X] = (float)X2;
                    thisResult.sData[specialData_Point2Y] = (float)Y2;
                    // ObjectIndex is zero-based, while the loop index is one-based.
                    thisResult.ObjectIndex = iResult - 1;

                    // Do the inspection testing.
                    InspectionTest(ref thisResult);
                    // The inspection sees Theta after OffsetAngle has been added.
                    thisResult.InspectActual = sIns[(int)sInspect.oInsActual];

                    // This overwrites the InspectStatus that InspectionTest may have set, using
                    // the same shared slot value.
                    thisResult.InspectStatus = iIns[(int)iInspect.oInsStt];

                    Result.Results.Add(thisResult);
                }

            }

            // Only this path, after the pairing loop, marks the tool complete so that later calls
            // use the cache.
            IsComplete = true;
            // vsSuccess once any pair produced a line. If every pair was a NoMatch, this is
            // whatever oLastResult held before, which is 0 initially.
            return oLastResult;
        }

        public int ClearLinks(OperationMode Mode)
        {
            // Always clears this tool's own cache. Teach mode only marks the sources incomplete.
            // Run mode also empties the results, resets oLastResult and recurses into each
            // source's ClearLinks. Other modes touch nothing else.
            IsComplete = false;

            if (oPoint1Tool != null)
            {
                switch (Mode)
                {
                    case OperationMode.VsTeachMode:
                        oPoint1Tool.IsComplete = false;
                        break;

                    case OperationMode.VsRunMode:
                        Result.Results.Clear();
                        oLastResult = VisionConstants.vsSuccess;
                        oPoint1Tool.ClearLinks(Mode);
                        break;
                }
            }

            if (oPoint2Tool != null)
            {
                switch (Mode)
                {
                    case OperationMode.VsTeachMode:
                        oPoint2Tool.IsComplete = false;
                        break;

                    case OperationMode.VsRunMode:
                        Result.Results.Clear();
                        oLastResult = VisionConstants.vsSuccess;
                        oPoint2Tool.ClearLinks(Mode);
                        break;
                }
            }

            return VisionConstants.vsSuccess;
        }

        public int ClearRelTool(IVisionTool vsTool)
        {
            // The two checks are independent, so a tool used for both endpoints is detached from
            // both.
            if (vsTool == oPoint1Tool)
                oPoint1Tool = null;

            if (vsTool == oPoint2Tool)
                oPoint2Tool = null;

            return VisionConstants.vsSuccess;
        }
        #endregion "Tool Process Functions..."

        /********************************
        * Tool Initiation Functions.. .
        *******************************/
        #region "Tool Initiation Functions..."

        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            // The base handles are set up first. The fresh list then discards any results held
            // before.
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            Result.Results = new ArrayList();
        }

        public int InitTool()
        {
            // This tool needs no setup beyond InitializeHandles, so it reports success directly.
            return VisionConstants.vsSuccess;
        }

        /// <summary>
        /// Applies the default display settings: line graphics in gold and a scale taken from the
        /// hardware camera, replacing the scale of 1 set in the constructor.
        /// </summary>
        public void InitToolProperties()
        {
            MaxResults = -1;

            ShowResults = VsResultType.LINE;

            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
        }

        protected override void InitializeToolResultsDisplay()
        {
            // Adds the bit values of the four ResultIndex positions. The positions are distinct,
            // so each one contributes its own bit to the mask.
            ToolDisplayResults = VisionToolUtils.ToBitValue((int)ResultIndex.iResultFlag)
                                 + VisionToolUtils.ToBitValue((int)ResultIndex.sRMS)
                                 + VisionToolUtils.ToBitValue((int)ResultIndex.iNumEdgesFound)
                                 + VisionToolUtils.ToBitValue((int)ResultIndex.iNumEdgesUsed);
        }

        #endregion "Tool Initiation Functions..."

        /********************************
        * Tool Handler Functions...
        *******************************/
        #region "Tool Handler Functions..."

        public IVisionTool Clone()
        {
            // The copy gets the same vision system, log service and camera handles, plus the
            // configuration. Sources are copied by name and resolved again through
            // GetRelativeTool. Results, the cache flag and oLastResult are not copied.
            ComputedLine refTool = new ComputedLine();

            refTool.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            refTool.InitTool();

            // Copy all basic public properties
            refTool.Name = this.Name;
            refTool.Angle = this.Angle;
            refTool.CameraNumber = this.CameraNumber;
            refTool.Height = this.Height;
            refTool.InspectLabel = this.InspectLabel;
            refTool.InspectType = this.InspectType;
            refTool.InspectMax = this.InspectMax;
            refTool.InspectMin = this.InspectMin;
            refTool.MaxResults = this.MaxResults;
            refTool.OffsetAngle = this.OffsetAngle;
            refTool.OffsetX = this.OffsetX;
            refTool.OffsetY = this.OffsetY;
            refTool.RelAngle = this.RelAngle;
            refTool.RelXpos = this.RelXpos;
            refTool.RelYpos = this.RelYpos;
            refTool.ShowResults = this.ShowResults;
            refTool.ToolShape = this.ToolShape;
            refTool.Width = this.Width;
            refTool.XPos = this.XPos;
            refTool.YPos = this.YPos;
            // The source setters save and restore XPos, YPos and Angle, so assigning them after
            // the position keeps the copied position.
            refTool.SourcePoint1Name = this.SourcePoint1Name;
            refTool.SourcePoint2Name = this.SourcePoint2Name;
            refTool.ResultDisplayColor = ResultDisplayColor;
            refTool.ResultDisplayScale = ResultDisplayScale;

            return refTool;
        }

        #endregion "Tool Handler Functions..."

        #region "Properties Definitions..."

        #region "Operation Properties..."

        /// <summary>
        /// The tool name of the first point source used for the line.
        /// </summary>
        [Category("3. Operation"), DefaultValue(""), Description("Select a tool source for point 1.")]
        public string SourcePoint1Name
        {
            get
            {
                return GetRelativeToolName(oPoint1Tool);
            }
            set
            {
                // Cleared first, so a name that does not resolve leaves no source for point 1. The
                // position and angle are saved and written back around the assignment, passing
                // through double and back to float.
                oPoint1Tool = null;

                IVisionTool thisTool = GetRelativeTool(value);
                if (thisTool != null)
                {
                    double xpos = this.XPos;
                    double ypos = this.YPos;
                    double angle = this.Angle;

                    oPoint1Tool = thisTool;

                    this.XPos = (float)xpos;
                    this.YPos = (float)ypos;
                    this.Angle = (float)angle;
                }
            }
        }

        /// <summary>
        /// The tool name of the second point source used for the line.
        /// </summary>
        [Category("3. Operation"), DefaultValue(""), Description("Select a tool source for point 2.")]
        public string SourcePoint2Name
        {
            get
            {
                return GetRelativeToolName(oPoint2Tool);
            }
            set
            {
                // Same handling as SourcePoint1Name, applied to the second endpoint.
                oPoint2Tool = null;

                IVisionTool thisTool = GetRelativeTool(value);
                if (thisTool != null)
                {
                    double xpos = this.XPos;
                    double ypos = this.YPos;
                    double angle = this.Angle;

                    oPoint2Tool = thisTool;

                    this.XPos = (float)xpos;
                    this.YPos = (float)ypos;
                    this.Angle = (float)angle;
                }
            }
        }

        #endregion "Operation Properties..."

        #region "Inspection Properties..."

        /// <summary>
        /// Gets or sets the inspection type.
        /// </summary>
        [Description("Inspect Type"), Category("4. Inspection Settings"), DefaultValue(0)]
        public CLInspectType InspectType
        {
            get { return (CLInspectType)iIns[(int)iInspect.oInsType]; }
            set { iIns[(int)iInspect.oInsType] = (int)value; }
        }

        /// <summary>
        /// Gets or sets the location of the inspected results relative the tool location.
        /// </summary>
        [Description("Inspect Label Type"), Category("4. Inspection Settings"), DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)iInspect.oInsLabelType]; }
            set { iIns[(int)iInspect.oInsLabelType] = (int)value; }
        }

        /// <summary>
        /// Gets a flag indicating if the inspection passed.
        /// </summary>
        [Description("Inspect Status"), Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                // Returns "N/A" when the type slot equals ENABLE.D_OFF. Otherwise it returns Pass
                // or Fail based on the status slot that the last Doit pass left behind.
                if (iIns[(int)iInspect.oInsType] == (int)VisionConstants.ENABLE.D_OFF) return "N/A";
                else if (iIns[(int)iInspect.oInsStt] == VisionConstants.vsSuccess) return "Pass";
                else return "Fail";
            }
        }

        /// <summary>
        /// Gets the last inspection result.
        /// </summary>
        [Description("Inspect Actual Result"), Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectActual { get { return sIns[(int)sInspect.oInsActual].ToString(); } }

        #endregion "Inspection Properties..."

        #endregion "Properties Definitions..."

        #endregion "Methods..."

        #region "Constructors..."

        /// <summary>
        /// Constructor.
        /// </summary>
        public ComputedLine()
        {
            // No image buffer is requested, because every coordinate comes from other tools'
            // results.
            this.ImageBufferAccessType = Camera.ImageBufferType.None;

            this.ToolShape = Shape.Line;

            // Marks results as lines, matching the LINE display that InitToolProperties selects.
            ResultType = VsResultType.LINE;

            // Defaults
            ResultDisplayScale = 1;
        }

        #endregion "Constructors..."

        #region "Private Methods..."

        /// <summary>
        /// Resets the actual value to 0 on each call, so with NONE, InspectActual reads 0. For
        /// RESULT_ANGLE, with min -5 and max 5, a Theta of 10 fails. With both limits left at 0,
        /// any non-zero angle fails. Exceptions are logged and swallowed, leaving the status as it
        /// was.
        /// </summary>
        private void InspectionTest(ref VisionResult vsResult)
        {
            try
            {
                // Set the result to match the requested result type
                sIns[(int)sInspect.oInsActual] = 0;

                if (iIns[(int)iInspect.oInsType] == (int)CLInspectType.RESULT_ANGLE)
                {
                    sIns[(int)sInspect.oInsActual] = (float)vsResult.Theta;
                    float f1 = sIns[(int)sInspect.oInsActual];

                    if (f1 < InspectMin || f1 > InspectMax)
                    {
                        vsResult.InspectStatus = VisionConstants.vsFailure;
                        iIns[(int)iInspect.oInsStt] = VisionConstants.vsFailure;
                    }
                }
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        #endregion "Private Methods..."
    }
}
