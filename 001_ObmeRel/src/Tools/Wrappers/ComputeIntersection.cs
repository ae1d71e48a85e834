/*
 * Combines the results of two linked source tools into one position per result pair: either the
 * point where the two lines they describe cross, or the midpoint between them. Settings are held
 * in small indexed arrays (sSize, sIns, iIns, iOpr) that the nested enums address, and the public
 * properties read and write those arrays for the property grid. Doit runs both sources and pairs
 * their results by index. For each pair it computes a point and angle according to ResultMode,
 * applies optional offsets and an angle inspection, and appends one VisionResult to
 * Result.Results. IsComplete caches a finished run until ClearLinks resets it, and ClearRelTool
 * unlinks a source that is removed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using Emgu.CV;
using ObmeRel;
using Ralvenia.Common.Core.Util;
using ObmeRel.Utils;
using ObmeRel.System;
using ObmeRel.Camera;

namespace ObmeRel.Tools.Wrappers
{
    public class ComputeIntersection : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// Slot positions inside sSize; the size and offset properties index the array through
        /// these values.
        /// </summary>
        public enum eAsize
        {
            oXpos,
            oYpos,
            oWidth,
            oHeight,
            oAngle,
            oRelXpos,
            oRelYpos,
            oRelAngle,
            oXoffset,
            oYoffset,
            oAngleOffset
        }
        /// <summary>
        /// Slot positions inside iOpr. The values are explicit, so the slots used are 0 and 5
        /// through 8, not a dense range.
        /// </summary>
        public enum iOperate
        {
            oCamera = 0,
            oResultMode = 5,
            oShowResults = 6,
            oMaxResults = 7,
            oResultOnNotfound = 8
        }
        /// <summary>
        /// Slot positions inside sIns for the inspection limits and the last measured value.
        /// </summary>
        public enum sInspect
        {
            oInsMin,
            oInsMax,
            oInsActual
        }
        /// <summary>
        /// Slot positions inside iIns for the inspection type, label type and pass/fail status (0
        /// pass, -1 fail).
        /// </summary>
        public enum iInspect
        {
            oInsType,
            oInsLabelType,
            oInsStt
        }
        public enum ResultModeType
        {
            LINE_TO_LINE_INTERSECT,

            MID_POINT_ANGLE_AVERAGE,

            MID_POINT_ANGLE_SOURCE1,

            MID_POINT_ANGLE_SOURCE2,

            MID_POINT_ANGLE_ZERO
        }
        public enum CIInspectType
        {
            NONE,
            RESULT_ANGLE
        }

        private bool oIsComplete = false;
        private ResultObject oResult = new ResultObject();
        /// <summary>
        /// Indexed by eAsize; Width, Height and the three offsets are kept here.
        /// </summary>
        private float[] sSize = new float[21];
        private float[] sIns = new float[11];
        private int[] iIns = new int[11];
        private int[] iOpr = new int[11];
        /// <summary>
        /// Status returned by the last completed Doit: 0 for pass, -1 for fail. Doit returns it
        /// again while IsComplete is set.
        /// </summary>
        private int oLastResult = 0;
        /// <summary>
        /// Source tools whose result positions and angles are treated as points on lines. Both must
        /// be set for Doit to compute anything.
        /// </summary>
        public IVisionTool oLine1Tool;
        public IVisionTool oLine2Tool;
        public ComputeIntersection()
        {
            // Defaults for a tool with no region of its own: no image buffer access type, a line
            // shape, frame-style result graphics and a display scale of 1.
            ImageBufferAccessType = ImageBufferType.None;
            ToolShape = Shape.Line;

            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1;
        }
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
        [Description("Width of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Width
        {
            get { return sSize[(int)eAsize.oWidth]; }
            set { sSize[(int)eAsize.oWidth] = value; }
        }

        [Browsable(false)]
        [Description("Height of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Height
        {
            get { return sSize[(int)eAsize.oHeight]; }
            set { sSize[(int)eAsize.oHeight] = value; }
        }

        [Browsable(false)]
        public override float XPos { get; set; }

        [Browsable(false)]
        public override float YPos { get; set; }

        [Browsable(false)]
        [Description("Relative Y Position")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float RelYpos
        {
            // The relative position and angle always read as 0 and ignore writes, so copying them
            // in Clone has no effect.
            get { return 0; }
            set { }
        }

        [Browsable(false)]
        [Description("Relative X Position")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float RelXpos
        {
            get { return 0; }
            set { }
        }

        [Browsable(false)]
        [Description("Relative Angle")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float RelAngle
        {
            get { return 0; }
            set { }
        }

        [Browsable(false)]
        public override float Angle { get; set; }

        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool source for line 1.")]
        public string SourceLine1Name
        {
            // The name comes from the linked tool, so an empty or unknown name on set leaves the
            // link null and reads back through GetRelativeToolName(null).
            get { return GetRelativeToolName(oLine1Tool); }
            set
            {
                // The link is cleared first, so a name that GetRelativeTool cannot resolve removes
                // the existing source instead of keeping it.
                oLine1Tool = null;
                IVisionTool tool = GetRelativeTool(value);
                if (tool != null)
                {
                    // The position and angle are read before the link changes and written back
                    // after it, so they keep the same values across the assignment.
                    double x = XPos;
                    double y = YPos;
                    double a = Angle;

                    oLine1Tool = tool;

                    XPos = (float)x;
                    YPos = (float)y;
                    Angle = (float)a;
                }
            }
        }
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool source for line 2.")]
        public string SourceLine2Name
        {
            get { return GetRelativeToolName(oLine2Tool); }
            set
            {
                // Same rules as SourceLine1Name: cleared first, and only replaced when the name
                // resolves to a tool.
                oLine2Tool = null;
                IVisionTool tool = GetRelativeTool(value);
                if (tool != null)
                {
                    double x = XPos;
                    double y = YPos;
                    double a = Angle;

                    oLine2Tool = tool;

                    XPos = (float)x;
                    YPos = (float)y;
                    Angle = (float)a;
                }
            }
        }
        [Description("Inspect Min Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMin
        {
            get { return sIns[(int)sInspect.oInsMin]; }
            set { sIns[(int)sInspect.oInsMin] = value; }
        }
        [Description("Inspect Max Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMax
        {
            get { return sIns[(int)sInspect.oInsMax]; }
            set { sIns[(int)sInspect.oInsMax] = value; }
        }
        [Description("Inspect Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public CIInspectType InspectType
        {
            get { return (CIInspectType)iIns[(int)iInspect.oInsType]; }
            set { iIns[(int)iInspect.oInsType] = (int)value; }
        }
        [Description("Inspect Label Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)iInspect.oInsLabelType]; }
            set { iIns[(int)iInspect.oInsLabelType] = (int)value; }
        }
        [Description("Inspect Status")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                // Type 0 is CIInspectType.NONE, so no verdict is shown; otherwise the status
                // written by InspectionTest decides Pass or Fail.
                if (iIns[(int)iInspect.oInsType] == 0)
                {
                    return "N/A";
                }
                else
                {
                    return iIns[(int)iInspect.oInsStt] == 0 ? "Pass" : "Fail";
                }
            }
        }
        [Description("Inspect Actual Result")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public string InspectActual
        {
            get { return sIns[(int)sInspect.oInsActual].ToString(); }
        }
        [Description("Result Mode")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultModeType ResultMode
        {
            // Stored as an int in iOpr, so the cast back to the enum depends on the enum values
            // staying in declaration order.
            get { return (ResultModeType)iOpr[(int)iOperate.oResultMode]; }
            set { iOpr[(int)iOperate.oResultMode] = (int)value; }
        }
        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public VsResultType ShowResults
        {
            get { return (VsResultType)iOpr[(int)iOperate.oShowResults]; }
            set { iOpr[(int)iOperate.oShowResults] = (int)value; }
        }
        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }
        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public double ResultDisplayScale { get; set; }
        [Description("X offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetX
        {
            get { return sSize[(int)eAsize.oXoffset]; }
            set { sSize[(int)eAsize.oXoffset] = value; }
        }
        [Description("Y offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetY
        {
            get { return sSize[(int)eAsize.oYoffset]; }
            set { sSize[(int)eAsize.oYoffset] = value; }
        }
        [Description("Angle offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetAngle
        {
            get { return sSize[(int)eAsize.oAngleOffset]; }
            set { sSize[(int)eAsize.oAngleOffset] = value; }
        }
        [Browsable(false)]
        [Description("Maximum number of requested results")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public int MaxResults
        {
            get { return iOpr[(int)iOperate.oMaxResults]; }
            set { iOpr[(int)iOperate.oMaxResults] = value; }
        }
        [Browsable(true)]
        [Description("Output result if not found")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public bool ResultOnNotFound
        {
            // This property has no setter. Doit overwrites the slot from
            // VisionConstants.vsResultOnNotFound at the start of each run.
            get { return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotfound]); }
        }
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList relTools = new ArrayList();
                if (oLine1Tool != null)
                {
                    relTools.Add(oLine1Tool);
                }
                if (oLine2Tool != null)
                {
                    relTools.Add(oLine2Tool);
                }
                return relTools;
            }
        }
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // A cached run returns the earlier status without running the sources or touching
            // Result.Results. ClearLinks must reset IsComplete before a new evaluation.
            if (IsComplete)
            {
                return oLastResult;
            }

            // The not-found behaviour is refreshed from the system constant on every run, so it
            // always follows the current global setting.
            iOpr[(int)iOperate.oResultOnNotfound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);

            Result.Results.Clear();

            if (oLine1Tool != null)
            {
                // In learn mode each source is asked for a single result; in other modes it
                // returns all results, so several pairs can be produced.
                if (oMode == OperationMode.VsLearnMode)
                {
                    oLine1Tool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oLine1Tool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }
            }
            if (oLine2Tool != null)
            {
                if (oMode == OperationMode.VsLearnMode)
                {
                    oLine2Tool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oLine2Tool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }
            }
            // A missing link ends the run with 0 and leaves IsComplete false. When
            // ResultOnNotFound is set, one placeholder at this tool's own position is emitted,
            // carrying error code -4024.
            if (oLine1Tool == null || oLine2Tool == null)
            {
                if (ResultOnNotFound)
                {
                    VisionResult result = new VisionResult();
                    result.Xpos = XPos;
                    result.Ypos = YPos;
                    result.Theta = Angle;
                    result.InspectStatus = NumberUtils.ConvertToInteger(true);
                    result.ObjectErrorCode = -4024;
                    Result.Results.Add(result);
                }
                return 0;
            }
            // Either source finding nothing is handled in the same way as a missing link: an
            // optional placeholder, a return of 0, and no completion flag.
            if (oLine1Tool.Result.ResultCount == 0 || oLine2Tool.Result.ResultCount == 0)
            {
                if (ResultOnNotFound)
                {
                    VisionResult result = new VisionResult();
                    result.Xpos = XPos;
                    result.Ypos = YPos;
                    result.Theta = Angle;
                    result.InspectStatus = NumberUtils.ConvertToInteger(true);
                    result.ObjectErrorCode = -4024;
                    Result.Results.Add(result);
                }
                return 0;
            }

            ObmeRel.Geometry oGeometry = new ObmeRel.Geometry();

            double midX = 0;
            double midY = 0;
            double midA = 0;

            int i;
            int loopMax = oLine1Tool.Result.ResultCount;
            for (i = 1; i <= loopMax; i++)
            {
                // ResultSelect picks which result the ResultXPos, ResultYPos, ResultAngle and
                // ResultErrorCode getters report, so it must be set before any of those are read.
                oLine1Tool.Result.ResultSelect = i;
                if (oLine2Tool.Result.ResultCount < i)
                {
                    break;
                }
                oLine2Tool.Result.ResultSelect = i;

                if (oLine1Tool.Result.ResultErrorCode == -4024 ||
                    oLine2Tool.Result.ResultErrorCode == -4024)
                {
                    if (ResultOnNotFound)
                    {
                        VisionResult result = new VisionResult();
                        result.Xpos = oLine1Tool.Result.ResultXPos;
                        result.Ypos = oLine1Tool.Result.ResultYPos;
                        result.Theta = oLine1Tool.Result.ResultAngle;
                        result.ObjectID = oLine1Tool.Result.ObjectID;
                        result.ObjectIndex = i - 1;
                        result.sData = new float[1];
                        result.iData = new int[1];
                        result.InspectStatus = NumberUtils.ConvertToInteger(true);
                        result.InspectActual = sIns[(int)sInspect.oInsActual];
                        result.ObjectErrorCode = -4024;
                        Result.Results.Add(result);
                    }
                    continue;
                }

                double[,] lineDef1 = new double[2, 2];
                double[,] lineDef2 = new double[2, 2];
                double[] intersect = new double[2];

                switch (ResultMode)
                {
                    case ResultModeType.LINE_TO_LINE_INTERSECT:
                        // Each source is turned into two points on its line, its position and a
                        // point 1000 units along its angle, so that Geometry.LineLineIntersect can
                        // work on segments.
                        PointsFromLineDef(oLine1Tool.Result.ResultXPos, oLine1Tool.Result.ResultYPos, oLine1Tool.Result.ResultAngle, ref lineDef1);
                        PointsFromLineDef(oLine2Tool.Result.ResultXPos, oLine2Tool.Result.ResultYPos, oLine2Tool.Result.ResultAngle, ref lineDef2);
                        // LineLineIntersect's return is kept as the status; only a return of 1
                        // counts as a valid crossing in the check that follows.
                        oLastResult = oGeometry.LineLineIntersect(lineDef1, lineDef2, ref intersect);
                        break;

                    case ResultModeType.MID_POINT_ANGLE_AVERAGE:
                    case ResultModeType.MID_POINT_ANGLE_SOURCE1:
                    case ResultModeType.MID_POINT_ANGLE_SOURCE2:
                    case ResultModeType.MID_POINT_ANGLE_ZERO:
                        midX = (oLine1Tool.Result.ResultXPos + oLine2Tool.Result.ResultXPos) / 2;
                        midY = (oLine1Tool.Result.ResultYPos + oLine2Tool.Result.ResultYPos) / 2;

                        switch (ResultMode)
                        {
                            case ResultModeType.MID_POINT_ANGLE_AVERAGE:
                                midA = (oLine1Tool.Result.ResultAngle + oLine2Tool.Result.ResultAngle) / 2;
                                break;
                            case ResultModeType.MID_POINT_ANGLE_SOURCE1:
                                midA = oLine1Tool.Result.ResultAngle;
                                break;
                            case ResultModeType.MID_POINT_ANGLE_SOURCE2:
                                midA = oLine2Tool.Result.ResultAngle;
                                break;
                            case ResultModeType.MID_POINT_ANGLE_ZERO:
                                midA = 0;
                                break;
                        }

                        // The midpoint modes cannot fail, so they report the same success value
                        // that LineLineIntersect uses.
                        oLastResult = 1;
                        break;
                }

                // Turns the geometry status into the tool's status: 1 becomes 0 (pass), and any
                // other value becomes -1 (fail).
                if (oLastResult == 1) // valid, no error
                {
                    oLastResult = 0; // return pass
                }
                else
                {
                    oLastResult = -1; // return fail
                }

                // The status is reset to pass before each test, so a fail on one pair does not carry
                // over to the next.
                iIns[(int)iInspect.oInsStt] = 0;
                // InspectionTest only ever writes -1 into the status. Without the reset just
                // above, one failing pair would mark every later pair as failed.
                InspectionTest(ref iIns[(int)iInspect.oInsStt]);

                // Failed intersections add no result, so the output list can be shorter than the
                // number of pairs.
                if (oLastResult == 0)
                {
                    VisionResult oResults = new VisionResult();
                    // When any offset is non-zero, the computed point and angle form a temporary
                    // frame. CoordinateUtils.vsGetWorldPosition then places OffsetX and OffsetY
                    // relative to that frame.
                    if ((OffsetX != 0) || (OffsetY != 0) | (OffsetAngle != 0))
                    {
                        VisionResult tempResult = new VisionResult();
                        if (ResultMode == ResultModeType.LINE_TO_LINE_INTERSECT)
                        {
                            tempResult.Xpos = intersect[0];
                            tempResult.Ypos = intersect[1];
                            tempResult.Theta = oLine1Tool.Result.ResultAngle;
                        }
                        else
                        {
                            tempResult.Xpos = midX;
                            tempResult.Ypos = midY;
                            tempResult.Theta = midA;
                        }

                        PointF nxyResult = CoordinateUtils.vsGetWorldPosition(tempResult, OffsetX, OffsetY);

                        oResults.Xpos = nxyResult.X;
                        oResults.Ypos = nxyResult.Y;

                        if (ResultMode == ResultModeType.LINE_TO_LINE_INTERSECT)
                        {
                            oResults.Theta = oLine1Tool.Result.ResultAngle + OffsetAngle;
                        }
                        else
                        {
                            oResults.Theta = midA + OffsetAngle;
                        }

                        oResults.InspectActual = sIns[(int)sInspect.oInsActual];
                    }
                    else
                    {
                        // Without offsets, the intersect point or the midpoint and its chosen
                        // angle are copied directly into the output.
                        if (ResultMode == ResultModeType.LINE_TO_LINE_INTERSECT)
                        {
                            oResults.Xpos = intersect[0];
                            oResults.Ypos = intersect[1];
                            oResults.Theta = oLine1Tool.Result.ResultAngle;
                        }
                        else
                        {
                            oResults.Xpos = midX;
                            oResults.Ypos = midY;
                            oResults.Theta = midA;
                        }
                        oResults.InspectActual = sIns[(int)sInspect.oInsActual];
                    }

                    oResults.sData = new float[1];
                    oResults.iData = new int[1];

                    // these values are passed to any dependent tools so that they can maintain a relationship with this parent tool
                    oResults.ObjectID = oLine1Tool.Result.ObjectID;
                    oResults.ObjectIndex = i - 1;
                    // Each output carries the inspection status of its own pair, while oLastResult
                    // carries the geometry status.
                    oResults.InspectStatus = iIns[(int)iInspect.oInsStt];
                    Result.Results.Add(oResults);
                }
            }
            // Completion is marked only after the pair loop. The returned value is the status of
            // the last pair that reached the geometry step.
            IsComplete = true;
            return oLastResult;
        }
        /// <summary>
        /// Resets this tool and walks down to its sources so that the next Doit recomputes. In
        /// learn mode the sources are only marked incomplete. In run mode this tool's results and
        /// status are cleared, and ClearLinks is called on each source in turn.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            // clear any relative tools here. these are tools that this tool relies on other relative tools for position information
            if (oLine1Tool != null)
            {
                if (Mode == OperationMode.VsLearnMode)
                {
                    oLine1Tool.IsComplete = false;
                }
                else if (Mode == OperationMode.VsRunMode)
                {
                    // Results are cleared only in run mode and only inside a source branch, so
                    // with no sources linked the previous results stay in the list.
                    Result.Results.Clear();
                    oLastResult = 0;
                    oLine1Tool.ClearLinks(Mode);
                }
            }
            if (oLine2Tool != null)
            {
                if (Mode == OperationMode.VsLearnMode)
                {
                    oLine2Tool.IsComplete = false;
                }
                else if (Mode == OperationMode.VsRunMode)
                {
                    Result.Results.Clear();
                    oLastResult = 0;
                    oLine2Tool.ClearLinks(Mode);
                }
            }
            return 0;
        }
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == oLine1Tool)
            {
                oLine1Tool = null;
            }
            if (vsTool == oLine2Tool)
            {
                oLine2Tool = null;
            }
            return 0;
        }
        public override void InitializeHandles(VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            // Result.Results gets a new list here; Doit and ClearLinks clear and fill this list.
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            // initialize the tool result
            Result.Results = new ArrayList();
        }
        public int InitTool()
        {
            return 0;
        }
        /// <summary>
        /// Default settings for a newly added tool. MaxResults is set to -1, and the display scale
        /// is derived from the camera through VisionToolUtils.
        /// </summary>
        public void InitToolProperties()
        {
            ShowResults = VsResultType.FRAME;
            MaxResults = -1;

            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
        }
        /// <summary>
        /// Clones a Vision tool from this Vision Tool's properties.
        /// </summary>
        /// <returns>A complete copy of this Vision Tool</returns>
        public IVisionTool Clone()
        {
            // The copy is set up with the same system, log and camera and then receives each
            // setting. The source links are re-resolved by name through the setters, so the clone
            // links to whatever tools those names resolve to.
            ComputeIntersection tool = new ComputeIntersection();
            tool.InitializeHandles(VisionSystem, LogService, CameraNumber);
            tool.InitTool();
            tool.Name = Name;
            tool.Angle = Angle;
            tool.CameraNumber = CameraNumber;
            tool.Height = Height;
            tool.InspectLabel = InspectLabel;
            tool.InspectType = InspectType;
            tool.InspectMax = InspectMax;
            tool.InspectMin = InspectMin;
            tool.MaxResults = MaxResults;
            tool.OffsetAngle = OffsetAngle;
            tool.OffsetX = OffsetX;
            tool.OffsetY = OffsetY;
            tool.RelAngle = RelAngle;
            tool.RelXpos = RelXpos;
            tool.RelYpos = RelYpos;
            tool.ShowResults = ShowResults;
            tool.ToolShape = ToolShape;
            tool.Width = Width;
            tool.XPos = XPos;
            tool.YPos = YPos;

            tool.SourceLine1Name = SourceLine1Name;
            tool.SourceLine2Name = SourceLine2Name;

            tool.ResultMode = ResultMode;
            tool.ResultDisplayColor = ResultDisplayColor;
            tool.ResultDisplayScale = ResultDisplayScale;

            return tool;
        }
        /// <summary>
        /// Writes -1 into InspectionResult only when the check fails and never writes a pass. The
        /// caller must reset the status before calling. Example: with limits 0 and 5, an angle of 7
        /// fails, and an angle of 3 leaves the status unchanged.
        /// </summary>
        private void InspectionTest(ref int InspectionResult)
        {
            try
            {
                // The actual value is reset on each call, so with type NONE it reads 0 rather than
                // a value left from an earlier pair.
                sIns[(int)sInspect.oInsActual] = 0;
                if (iIns[(int)iInspect.oInsType] == (int)CIInspectType.RESULT_ANGLE)
                {
                    sIns[(int)sInspect.oInsActual] = oLine1Tool.Result.ResultAngle;
                    float val = sIns[(int)sInspect.oInsActual];
                    if (val < InspectMin || val > InspectMax)
                    {
                        InspectionResult = -1;  // fail
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, leaving the status as it was before the
                // call.
                this.Log(ex);
            }
        }
        private void PointsFromLineDef(float LineX, float LineY, float LineAngle, ref double[,] Points)
        {
            Matrix oRotation = new Matrix();
            PointF center = new PointF(LineX, LineY);
            // RotateAt turns by LineAngle in degrees about the line's own position, so only the
            // second point moves.
            oRotation.RotateAt(LineAngle, center);

            PointF[] verts = new PointF[1];
            // The far point starts 1000 units along +X. Example: at (10, 20) with angle 90, the
            // transform moves it from (1010, 20) to (10, 1020).
            verts[0].X = LineX + 1000f;
            verts[0].Y = LineY;
            oRotation.TransformPoints(verts);

            // A new array replaces the one passed in, so the caller's preallocated array is not
            // the one filled.
            Points = new double[2, 2];
            Points[0, 0] = LineX;
            Points[0, 1] = LineY;
            Points[1, 0] = verts[0].X;
            Points[1, 1] = verts[0].Y;

            oRotation.Reset();
        }
    }
}
