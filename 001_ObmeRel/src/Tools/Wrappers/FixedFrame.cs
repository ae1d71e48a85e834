/*
 * Produces frame results at a fixed position and angle, either directly or mapped through each
 * result of another linked tool. Doit runs the linked tool first, then for each of its results
 * adds one result or a grid of results built by FramePatternResults. IsComplete caches a finished
 * run: Doit returns the stored code until ClearLinks resets the flag, and in run mode ClearLinks
 * passes the reset on down the link. Most settings live in fixed float and int arrays indexed by
 * the nested enums, and Clone copies them into a new instance through the public properties.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Collections;
using System.Linq;
using ObmeRel.Utils;

namespace ObmeRel.Tools.Wrappers
{
    public class FixedFrame : VisionToolBase, IVisionTool, IRelativeVisionTool
    {
        #region Internal Enums
        /// <summary>
        /// Slot indices into sSize; the offsets start at 8, so slots 5 to 7 have no name here.
        /// </summary>
        public enum eAsize
        {
            oXpos = 0,
            oYpos,
            oWidth,
            oHeight,
            oAngle,
            oXoffset = 8,
            oYoffset,
            oAngleOffset
        }
        /// <summary>
        /// Slot indices into iOpr, except oTargetType, which TargetDisplayType uses as slot 9 of
        /// sOpr.
        /// </summary>
        public enum iOperate
        {
            oCamera = 0,
            oShowResults = 7,
            oMaxResults,
            oTargetType
        }

        /// <summary>
        /// Slot indices 0 to 4 into sOpr; the pattern counts are stored there as floats and rounded
        /// when read.
        /// </summary>
        public enum sOperate
        {
            sPatternIndexX = 0,
            sPatternIndexY,
            sPatternPitchX,
            sPatternPitchY,
            sTargetSize
        }
        public enum sInspect
        {
            oInsMin = 0, oInsMax, oInsActual
        }
        public enum iInspect
        {
            oInsType = 0, oInsLabelType, oInsStt
        }
        public enum FFInspectType { NONE = 0 };
        public enum ResultIndex
        {
            none = 0
        }
        public enum TargetType
        {
            NONE = 0,
            SQUARE,
            CIRCLE
        }
        #endregion Internal Enums

        #region Private Members

        /// <summary>
        /// Run cache: set at the end of Doit and cleared by ClearLinks, so a tool reached twice in
        /// one pass only computes once.
        /// </summary>
        private bool oIsComplete = new bool();
        private ResultObject oResult = new ResultObject();
        /// <summary>
        /// Return code of the last Doit, handed back unchanged while IsComplete is true.
        /// </summary>
        private int oLastResult = new int();
        /// <summary>
        /// Tool whose results this frame is placed relative to; null means the frame uses its own
        /// XPos, YPos and Angle directly.
        /// </summary>
        public IVisionTool oRelTool;
        #endregion Private Members

        #region Public Properties
        /// <summary>
        /// Backing arrays for the properties below; every index used stays within their lengths of
        /// 16 and 11.
        /// </summary>
        private float[] sSize = new float[16];
        private float[] sIns = new float[11];
        private int[] iIns = new int[11];
        private float[] sOpr = new float[11];
        private int[] iOpr = new int[11];
        private IVisionTool[] oVt = new IVisionTool[1];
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
		[Description("Inspect Min Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMin
        {
            get { return sIns[(int)sInspect.oInsMin]; }
            set { sIns[(int)sInspect.oInsMin] = value; }
        }
        [Browsable(false)]
		[Description("Inspect Max Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMax
        {
            get { return sIns[(int)sInspect.oInsMax]; }
            set { sIns[(int)sInspect.oInsMax] = value; }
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
        [Browsable(false)]
		[Description("X offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetX
        {
            get { return sSize[(int)eAsize.oXoffset]; }
            set { sSize[(int)eAsize.oXoffset] = value; }
        }
        [Browsable(false)]
		[Description("Y offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetY
        {
            get { return sSize[(int)eAsize.oYoffset]; }
            set { sSize[(int)eAsize.oYoffset] = value; }
        }
        [Browsable(false)]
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
        [Browsable(false)]
		[Description("Output result if not found")]
        [Category("6. Results")]
        [DefaultValue(0)]
        public bool ResultOnNotFound
        {
            // Always false; this tool never emits a result when nothing is found.
            get { return false; }
        }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Sets the base-class defaults for a frame tool; pattern counts remain 0 until InitTool or
        /// InitToolProperties sets them to 1.
        /// </summary>
        public FixedFrame()
        {
            ImageBufferAccessType = Camera.ImageBufferType.None;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1.0;
        }
        /// <summary>
        /// A fresh list is built on each read, holding the linked tool when there is one and empty
        /// otherwise.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get 
            {
                ArrayList aList = new ArrayList();
                if (oRelTool != null)
                    aList.Add(oRelTool);
                return aList;
            }
        }
        /// <summary>
        /// Returns the cached code when already complete. Otherwise it rebuilds Result.Results and
        /// returns oLastResult, which the shown paths leave at 0. Result.Results must already
        /// exist, which InitializeHandles ensures.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (IsComplete) return oLastResult;

            PointF NewPos = new PointF();
            if(oRelTool != null)
            {
                // A tool linked to itself returns at once, which avoids endless recursion;
                // IsComplete stays false in that case.
                if (oRelTool == this) return 0;

                // Edit mode asks the linked tool for a single result; other modes ask for all of
                // them.
                if (oMode == OperationMode.VsEditMode)
                    oRelTool.Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                else
                    oRelTool.Doit(oMode, ReturnMode.VsReturnAll, isRemote);

                float theta;

                // When the linked tool has no results, this tool's result list is emptied as well.
                if (oRelTool.Result.ResultCount > 0)
                {
                    Result.Results.Clear();

                    int etmp = oRelTool.Result.ResultCount;
                    int ObjIndex = 0;
                    // The linked tool's results are selected 1-based, from 1 to ResultCount
                    // inclusive.
                    for (int j = 1; j <= etmp; j++)
                    {
                        oRelTool.Result.ResultSelect = j;
                        theta = (float)(oRelTool.Result.ResultSelected.Theta + Angle);
                        int ObjError = oRelTool.Result.ResultSelected.ObjectErrorCode;
                        // Maps this tool's own XPos and YPos into the frame of the linked tool,
                        // using the result just selected in the line above.
                        NewPos = CoordinateUtils.vsGetWorldPosition(oRelTool, XPos, YPos);

                        // Status is reset before each inspection, so one linked result's outcome
                        // does not carry over to the next.
                        oLastResult = 0;
                        iIns[(int)iInspect.oInsStt] = (int)FFInspectType.NONE;
                        InspectionTest(ref iIns[(int)iInspect.oInsStt]);
                        
                        // Accepts the result when the code is 0 or only its upper 16 bits are set.
                        if (oLastResult == 0 || ((oLastResult & 0x0000FFFF) == 0))
                        {
                            VisionResult pResult = new VisionResult();
                            pResult.Xpos = NewPos.X;
                            pResult.Ypos = NewPos.Y;
                            // POINT display drops the orientation; every other display type keeps
                            // the linked angle plus this tool's Angle.
                            if (ShowResults != VsResultType.POINT)
                                pResult.Theta = theta;
                            else
                                pResult.Theta = 0.0;
                            pResult.sData = new float[1];
                            pResult.iData = new int[1];
                            pResult.InspectStatus = iIns[(int)iInspect.oInsStt];
                            // ID and index come from the linked tool's Result object itself, not
                            // from its selected entry.
                            if (oRelTool != null)
                            {
                                pResult.ObjectID = oRelTool.Result.ObjectID;
                                pResult.ObjectIndex = oRelTool.Result.ObjectIndex;
                            }

                            // A 1 by 1 pattern, or return-one mode, adds a single result.
                            // Return-one mode also stops after the first accepted linked result.
                            if (FramePatternXIndex <= 1 && FramePatternYIndex <= 1 || rMode == ReturnMode.VsReturnOne)
                            {
                                Result.Results.Add(pResult);
                                if (rMode == ReturnMode.VsReturnOne)
                                    break;
                            }
                            else
                            {
                                // ObjIndex is shared across all linked results, so indices keep
                                // rising. Example: 2 linked results with a 2 by 3 pattern give 12
                                // results indexed 0 to 11.
                                FramePatternResults(ref pResult, ref ObjIndex);
                                if (rMode == ReturnMode.VsReturnOne)
                                    break;
                            }
                        }
                        else if (iIns[(int)iInspect.oInsType] != (int)FFInspectType.NONE)
                        {
                            // Used when the result is not accepted and an inspect type is set: it
                            // adds this tool's own position and angle, without mapping them
                            // through the linked tool.
                            VisionResult pResult = new VisionResult();
                            pResult.Xpos = XPos;
                            pResult.Ypos = YPos;
                            if (ShowResults != VsResultType.POINT)
                                pResult.Theta = Angle;
                            else
                                pResult.Theta = 0.0;
                            if (oRelTool != null)
                            {
                                pResult.ObjectID = oRelTool.Result.ResultSelected.ObjectID;
                                pResult.ObjectIndex = oRelTool.Result.ResultSelected.ObjectIndex;
                            }
                            pResult.sData = new float[1];
                            pResult.iData = new int[1];
                            Result.Results.Add(pResult);
                        }
                    }
                }
                else
                {
                    theta = 0;
                    Result.Results.Clear();
                }
            }
            else
            {
                // Without a link, the frame is placed at its own XPos, YPos and Angle in the
                // coordinates this tool already uses.
                oLastResult = 0;
                iIns[(int)iInspect.oInsStt] = (int)FFInspectType.NONE;
                InspectionTest(ref iIns[(int)iInspect.oInsStt]);
                Result.Results.Clear();
                if (oLastResult == 0)
                {
                    if (FramePatternXIndex <= 1 && FramePatternYIndex <= 1 || rMode == ReturnMode.VsReturnOne)
                    {
                        VisionResult pResult = new VisionResult();
                        pResult.Xpos = XPos;
                        pResult.Ypos = YPos;
                        if (ShowResults != VsResultType.POINT)
                            pResult.Theta = Angle;
                        else
                            pResult.Theta = 0.0;
                        pResult.sData = new float[1];
                        pResult.iData = new int[1];
                        pResult.InspectStatus = iIns[(int)iInspect.oInsStt];
                        Result.Results.Add(pResult);
                    }
                    else
                    {
                        // Pattern expansion without a link starts indexing at 0 and tags every
                        // generated result with ObjectID 0.
                        VisionResult pResult = new VisionResult();
                        pResult.Xpos = XPos;
                        pResult.Ypos = YPos;
                        pResult.Theta = Angle;
                        pResult.ObjectID = 0;
                        pResult.ObjectIndex = 0;
                        int index = 0;
                        FramePatternResults(ref pResult, ref index);
                    }
                }
            }

            // Marks the run done, so later Doit calls return early until ClearLinks is called.
            IsComplete = true;
            return oLastResult;
        }
        /// <summary>
        /// Edit mode only marks the linked tool incomplete and does not recurse. Run mode also
        /// empties the results, resets the code and clears the whole chain below. Any other mode
        /// resets only this tool's flag.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;

            if (oRelTool != null)
            {
                if (Mode == OperationMode.VsEditMode)
                    oRelTool.IsComplete = false; 
                else if(Mode == OperationMode.VsRunMode)
                {
                    Result.Results.Clear();
                    oLastResult = 0;
                    oRelTool.ClearLinks(Mode);
                }
            }

            return 0;
        }
        /// <summary>
        /// Drops the link only when it points at the given tool; any other tool leaves the link
        /// unchanged.
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == oRelTool)
                oRelTool = null;
            return 0;
        }
        /// <summary>
        /// Creates the result list that Doit and FramePatternResults add to, so this must run
        /// before either of them.
        /// </summary>
        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new ArrayList();
        }
        /// <summary>
        /// Turns a pattern count of 0 into 1 and sets the matching pitch to 0. Counts that are
        /// already set are left as they are.
        /// </summary>
        public int InitTool()
        {
            if (FramePatternXIndex == 0)
            {
                FramePatternXIndex = 1;
                FramePatternXPitch = 0;
            }
            if (FramePatternYIndex == 0)
            {
                FramePatternYIndex = 1;
                FramePatternYPitch = 0;
            }
            return 0;
        }
        /// <summary>
        /// Needs HardwareCamera to be set. Target size is one twentieth of the frame width; for
        /// example, a width of 1280 gives 64.
        /// </summary>
        public void InitToolProperties()
        {
            // Results defaults
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);
            iOpr[(int)iOperate.oShowResults] = 4;

            FramePatternXIndex = 1;
            FramePatternYIndex = 1;
                        
            FramePatternXPitch = 0;
            FramePatternYPitch = 0;

            TargetDisplayType = TargetType.NONE;
            TargetDisplaySize = (float)(HardwareCamera.Information.FrameWidth / 20.0);
            
        }
        /// <summary>
        /// Sets up handles, then InitTool, then the properties. Each X pattern value is copied
        /// before its Y value, so the pitch-mirroring setters see the indices already copied. When
        /// the source X count is 1 or less, the Y pitch setter also overwrites the X pitch with the
        /// Y pitch.
        /// </summary>
        public IVisionTool Clone()
        {
            FixedFrame retval = new FixedFrame();

             retval.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            retval.InitTool();

            retval.FramePatternXIndex = this.FramePatternXIndex;
            retval.FramePatternXPitch = this.FramePatternXPitch;

            retval.FramePatternYIndex = this.FramePatternYIndex;
            retval.FramePatternYPitch = this.FramePatternYPitch;
            retval.MaxResults = this.MaxResults;
            retval.Name = this.Name;
            retval.Angle = this.Angle;
            retval.CameraNumber = this.CameraNumber;
            retval.InspectLabel = this.InspectLabel;
            retval.InspectType = this.InspectType;
            retval.InspectMax = this.InspectMax;
            retval.InspectMin = this.InspectMin;
			retval.OffsetAngle = this.OffsetAngle;
            retval.OffsetX = this.OffsetX;
            retval.OffsetY = this.OffsetY;
            // Resolves the link by name through the setter below, so the copy links to whatever
            // tool that name finds.
            retval.RelativeToolName = this.RelativeToolName;
            retval.ShowResults = this.ShowResults;
            retval.ToolShape = this.ToolShape;
            retval.Height = this.Height;
            retval.Width = this.Width;
            retval.XPos = this.XPos;
            retval.YPos = this.YPos;
            retval.TargetDisplayType = TargetDisplayType;
            retval.TargetDisplaySize = TargetDisplaySize;
            retval.ResultDisplayColor = ResultDisplayColor;
            retval.ResultDisplayScale = ResultDisplayScale;
            return retval;
        }
        #endregion Public Methods

        #region Properties
        [Category("3. Operation")]
        [DefaultValue("")]
		[Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName {
            get 
            {
                return GetRelativeToolName(this.oRelTool);
            }
            // An unknown name leaves the tool unlinked, because the link is cleared first.
            set 
            {
                this.oRelTool = null;
                IVisionTool t = GetRelativeTool(value);
                if (t != null)
                {
                    // Position and angle are read before the link is set and written back after
                    // it, passing through double and float along the way.
                    double Xpos = base.XPos;
                    double Ypos = base.YPos;
                    double Angle = base.Angle;
                    this.oRelTool = t;
                    base.XPos = (float)Xpos;
                    base.YPos = (float)Ypos;
                    base.Angle = (float)Angle;
                }
            }
        }
        [Description("Frame Pattern X Index")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(1)]
        public int FramePatternXIndex
        {
            // Stored as a float and rounded on read, so a stored 2.6 reads back as 3.
            get
            {
                var a = (int)Math.Round(sOpr[(int)sOperate.sPatternIndexX]);
                return a;
            }
            set
            {
                this.sOpr[(int)sOperate.sPatternIndexX] = value;
            }
        }
        [Description("Frame Pattern Y Index")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(1)]
        public int FramePatternYIndex
        {
            get
            {
                var a = (int)Math.Round(sOpr[(int)sOperate.sPatternIndexY]);
                return a;
            }
            set
            {
                this.sOpr[(int)sOperate.sPatternIndexY] = value;
            }
        }
        [Description("Frame Pattern X Pitch")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float FramePatternXPitch
        {
            get
            {
                var a = this.sOpr[(int)sOperate.sPatternPitchX];
                return a;
            }
            // While the Y count is 1 or less, a new X pitch is mirrored into the Y pitch. For
            // example, a 1 by 1 pattern given X pitch 5 also gets Y pitch 5.
            set
            {
                this.sOpr[(int)sOperate.sPatternPitchX] = value;
                if (FramePatternYIndex <= 1)
                    sOpr[(int)sOperate.sPatternPitchY] = value;
            }
        }
        [Description("Frame Pattern Y Pitch")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float FramePatternYPitch
        {
            get
            {
                var a = this.sOpr[(int)sOperate.sPatternPitchY];
                return a;
            }
            // The mirror of the X pitch setter: while the X count is 1 or less, the X pitch
            // follows the Y pitch.
            set
            {
                this.sOpr[(int)sOperate.sPatternPitchY] = value;
                if (FramePatternXIndex <= 1)
                    sOpr[(int)sOperate.sPatternPitchX] = value;
            }
        }
        [Description("Target Type")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public TargetType TargetDisplayType
        {
            get
            {
                // Kept in sOpr slot 9, apart from the sOperate slots 0 to 4.
                return (TargetType)(int)Math.Round(sOpr[(int)iOperate.oTargetType]);
            }
            set
            {
                sOpr[(int)iOperate.oTargetType] = (int)value;
            }
        }
        [Description("Target Size")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float TargetDisplaySize
        {
            get
            {
                return this.sOpr[(int)sOperate.sTargetSize];
            }
            set
            {
                this.sOpr[(int)sOperate.sTargetSize] = value;
            }
        }
        [Browsable(false)]
        [Description("Inspect Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public FFInspectType InspectType
        {
            get { return (FFInspectType)iIns[(int)iInspect.oInsType]; }
            set { iIns[(int)iInspect.oInsType] = (int)value; }
        }

        [Browsable(false)]
        [Description("Inspect Label Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)iInspect.oInsLabelType]; }
            set { iIns[(int)iInspect.oInsLabelType] = (int)value; }
        }

        [Browsable(false)]
        [Description("Inspect Status")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public string InspectPassed
        {
            // Shows N/A when no inspect type is set, Pass when the status slot is 0, and Fail
            // otherwise.
            get 
            {
                if (iIns[(int)iInspect.oInsType] == (int)FFInspectType.NONE)
                    return "N/A";
                else if(iIns[(int)iInspect.oInsStt] == 0)
                    return "Pass";
                else
                    return "Fail";
            }
        }

        [Browsable(false)]
        [Description("Inspect Actual Result")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public string InspectActual
        {
            get 
            {
                return sIns[(int)sInspect.oInsActual].ToString();
            }
        }
        #endregion Properties

        #region Private Methods
        /// <summary>
        /// Only resets the actual-value slot to 0; the status passed by ref keeps the value the
        /// caller set.
        /// </summary>
        private void InspectionTest(ref int InspectionResult)
        {
            try
            {
                sIns[(int)sInspect.oInsActual] = 0;
            }
            catch (Exception e)
            { Log(e); }
        }
        /// <summary>
        /// Builds a grid of points from the given result, rotates them about it and adds one result
        /// per point to Result.Results, numbering them on from Index. It always returns 0.
        /// </summary>
        public int FramePatternResults(ref VisionResult cResult, ref int Index)
        {
            Single Xpos1 = (Single)cResult.Xpos;
            Single Ypos1 = (Single)cResult.Ypos;
            Single Theta;
            Int32 ObjID = cResult.ObjectID;
            Theta = (Single)cResult.Theta;

            Matrix rotationM = new Matrix();

            // A count of 0 on either axis makes this array empty, so no results are added.
            PointF[] pTemp = new PointF[FramePatternXIndex * FramePatternYIndex];
            int ii = 0;
            // X is the outer loop, so the points run column by column. Example for 2 by 2: base,
            // base+Ypitch, base+Xpitch, base+both.
            for (int i = 0; i < FramePatternXIndex; i++)
                for (int j = 0; j < FramePatternYIndex; j++)
                {
                    pTemp[ii] = new PointF((Single)(Xpos1 + (i * FramePatternXPitch)), (Single)(Ypos1 + (j * FramePatternYPitch)));
                    ii++;
                }
            // Rotates by Theta degrees about the base point. Example: base (100,50), X pitch 10
            // and Theta 90 move the point (110,50) to (100,60).
            rotationM.RotateAt(Theta, new PointF(Xpos1, Ypos1), MatrixOrder.Append);
            rotationM.TransformPoints(pTemp);
            for (int i = 0; i < pTemp.Length; i++)
            {
                VisionResult pResult = new VisionResult();
                pResult.Xpos = pTemp[i].X;
                pResult.Ypos = pTemp[i].Y;
                if (ShowResults != VsResultType.POINT)
                    pResult.Theta = Theta;
                else
                    pResult.Theta = 0.0f;
                pResult.sData = new float[1];
                pResult.iData = new int[1];
                pResult.InspectStatus = cResult.InspectStatus;
                // Index is passed by ref, so a caller that generates several grids gets unbroken
                // numbering across them.
                pResult.ObjectIndex = Index;
                pResult.ObjectID = ObjID;
                Result.Results.Add(pResult);
                Index++;
            }
            rotationM.Reset();
            return 0;
        }
        #endregion Private Methods
    }
}
