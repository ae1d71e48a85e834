/*
 * Records a time series of pixel values inside a rectangle: each run repeatedly acquires a camera
 * image, measures the rectangle's maximum, mean or minimum pixel value, and stores value and
 * duration pairs in one result entry. Doit decides where the rectangle sits, either at the tool's
 * own XPos and YPos or at a position derived from each result of a linked relative tool, and then
 * calls PerformOperation, which appends the recording to Result.Results. Settings live in small
 * indexed arrays (sSize, sOpr, iOpr) that the properties read and write. InitializeHandles must
 * run before InitTool, which creates pixelWindow. IsComplete caches a run's return code until
 * ClearLinks resets it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using ObmeRel;
using ObmeRel.Tools;
using ObmeRel.Utils;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.System;
using ObmeRel;
using CountPixels = ObmeRel.CountPixels;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Members such as XPos, YPos, Angle, CameraImage, Log and GetRelativeTool are used here but
    /// not declared, so they are inherited from VisionToolBase.
    /// </summary>
    [global::System.ComponentModel.Browsable(false)]
    public class LightRecorder : VisionToolBase, IVisionTool, IDisposable
    {
        #region '----Declarations----

        /// <summary>
        /// Pixel-counting tool whose rectangle Doit positions before each recording and whose
        /// result flags feed InspectionTest and ResultErrorCode. It is null until InitTool or
        /// InitToolProperties creates it.
        /// </summary>
        private ObmeRel.CountPixels pixelWindow;
        /// <summary>
        /// Holds Results, the list each run fills. InitializeHandles and InitTool each give it a
        /// new empty list.
        /// </summary>
        private ResultObject oResult = new ResultObject();
        /// <summary>
        /// Single slot for the relative tool at index oVisionTools.oRelTool (0). Null means the
        /// tool runs at its own position.
        /// </summary>
        private IVisionTool[] oVt = new IVisionTool[1];
        /// <summary>
        /// Placement values indexed by eAsize: position, size and angle at 0 to 4, and offsets at 8
        /// to 10.
        /// </summary>
        private float[] sSize = new float[16];

        /// <summary>
        /// Inspection values indexed by sInspect. Only the oInsActual slot is written, and it is
        /// always set to 0.
        /// </summary>
        private float[] sIns = new float[21];
        /// <summary>
        /// Integer inspection values indexed by iInspect. Only oInsStt is used, as the status
        /// filled by InspectionTest and copied into each position result.
        /// </summary>
        private int[] iIns = new int[21];
        /// <summary>
        /// Operation settings indexed by sOperate: record time in seconds, sample period in
        /// milliseconds, and the gray mode stored as a float.
        /// </summary>
        private float[] sOpr = new float[21];
        /// <summary>
        /// Integer operation settings indexed by iOperate. ShowResults uses slot 6 and MaxResults
        /// uses slot 7.
        /// </summary>
        private int[] iOpr = new int[21];
        /// <summary>
        /// Return code of the latest PerformOperation. Doit returns it again while IsComplete is
        /// set, and ClearLinks resets it to 0 in run mode.
        /// </summary>
        private int oLastResult;
        #endregion

        #region '----Internal Variables----

        /// <summary>
        /// Index into Result.ResultsData. ResultActualTime reads slot 1.
        /// </summary>
        public enum ResultIndex
        {
            sActualTime = 1
        }

        public enum SWInspectType
        {
            NONE=0
        }

        /// <summary>
        /// Slots of sSize. Slots 5 to 7 have no name, so the offsets start at 8.
        /// </summary>
        public enum eAsize
        {
            oXpos = 0,
            oYpos = 1,
            oWidth = 2,
            oHeight = 3,
            oAngle = 4,

            oXoffset = 8,
            oYoffset = 9,
            oAngleOffset = 10
        }

        public enum iInspect
        {
            oInsType = 0,
            oInsLabelType = 1,
            oInsStt = 2
        }

        public enum iOperate
        {
            oCamera = 0,
            oShowResults = 6,
            oMaxResults = 7
        }

        public enum oVisionTools
        {
            oRelTool = 0,
        }

        /// <summary>
        /// Per-sample statistic. GrayMode stores it in sOpr as 0, 1 or 2, and PerformOperation
        /// picks iMaxPixelVal, the rounded dMean or iMinPixelVal from it.
        /// </summary>
        public enum oprMode
        {
            MEAN = 0,
            MAX = 1,
            MIN = 2,
        }
        public enum sInspect
        {
            oInsMin = 0,
            oInsMax = 1,
            oInsActual = 2,
        }

        public enum sOperate
        {
            oTimeout = 0,
            oDesiredSample = 1,
            oMode = 2,
        }

        #endregion

        #region '----Public Stub Routines----




        /// <summary>
        /// Doit sets this after a run and only ClearLinks clears it. While it is true, Doit returns
        /// oLastResult without recording again.
        /// </summary>
        [global::System.ComponentModel.Description("Vision tool has been executed")]
        [global::System.ComponentModel.Category("Status")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        
        public bool IsComplete { get; set; } = false;


        /// <summary>
        /// Minimum duration of each sample in milliseconds. Above 0, PerformOperation sleeps until
        /// a sample has lasted this long, so 10 allows at most about 100 samples per second. At 0
        /// or less, samples are taken without waiting.
        /// </summary>
        [global::System.ComponentModel.Description("Desired Sample Rate (msec) 0 = as fast as possible")]
        [global::System.ComponentModel.Category("3. Operation")]
        [global::System.ComponentModel.DefaultValue(10)]
        public float DesiredSampleRate
        {
            get
            {
                return sOpr[(int)sOperate.oDesiredSample];
            }
            set
            {
                 sOpr[(int)sOperate.oDesiredSample] = value;
                  
            }
        }

        /// <summary>
        /// Length of a recording in seconds. PerformOperation stops taking samples once its
        /// stopwatch passes RecordTime * 1000 ms.
        /// </summary>
        [global::System.ComponentModel.Description("Record Timeout (seconds)")]
        [global::System.ComponentModel.Category("3. Operation")]
        [global::System.ComponentModel.DefaultValue(128)]
        public float RecordTime
        {
            get
            {
                return sOpr[(int)sOperate.oTimeout];
            }
            set
            {
                 sOpr[(int)sOperate.oTimeout] = value;
                  
            }
        }

        [global::System.ComponentModel.Description("Operation Mode")]
        [global::System.ComponentModel.Category("3. Operation")]
        [global::System.ComponentModel.DefaultValue(0)]
        public oprMode GrayMode
        {
            get
            {
                // The mode is held as a float in sOpr, so the getter rounds it before the cast. A
                // stored 1.0 reads back as MAX.
                return (oprMode)Math.Round(sOpr[(int)sOperate.oMode]);
            }
            set
            {
                             sOpr[(int)sOperate.oMode] = (int)value;
                              
            }
        }


        [global::System.ComponentModel.Description("Width of Tool")]
        [global::System.ComponentModel.Category("2. Placement / Size")]
        [global::System.ComponentModel.DefaultValue(0)]
        public float Width
        {
            set
            {
                 sSize[(int)eAsize.oWidth] = value;
                  
            }
            get
            {
                return sSize[(int)eAsize.oWidth];
            }
        }

        [global::System.ComponentModel.Description("Height of Tool")]
        [global::System.ComponentModel.Category("2. Placement / Size")]
        [global::System.ComponentModel.DefaultValue(0)]
        public float Height
        {
            get
            {
                return sSize[(int)eAsize.oHeight];
            }
            set
            {
                 sSize[(int)eAsize.oHeight] = value;
                  
            }
        }

        [global::System.ComponentModel.Description("Inspect Min Value")]
        [global::System.ComponentModel.Category("4. Inspection Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public float InspectMin
        {
            // Always reads 0, and the setter discards any value assigned.
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [global::System.ComponentModel.Description("Inspect Max Value")]
        [global::System.ComponentModel.Category("4. Inspection Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public float InspectMax
        {
            // Always reads 0, and the setter discards any value assigned.
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [global::System.ComponentModel.Description("Show Result Graphics")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        public VsResultType ShowResults
        {
            get
            {
                return (VsResultType)iOpr[(int)iOperate.oShowResults];
            }
            set
            {
                iOpr[(int)iOperate.oShowResults] = (int)value;
                 
            }
        }

        [global::System.ComponentModel.Description("The color to use when rendering the result markers")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(true)]
        public ResultColor ResultDisplayColor { get; set; }

        [global::System.ComponentModel.Description("The scale for the size of the result")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(true)]
        public double ResultDisplayScale { get; set; }

        [global::System.ComponentModel.Description("X offset applied to result")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public float OffsetX
        {
            get
            {
                return sSize[(int)eAsize.oXoffset];
            }
            set
            {
                 sSize[(int)eAsize.oXoffset] = value;
                  
            }
        }

        [global::System.ComponentModel.Description("Y offset applied to result")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public float OffsetY
        {
            get
            {
                return sSize[(int)eAsize.oYoffset];
            }
            set
            {
                 sSize[(int)eAsize.oYoffset] = value;
                  
            }
        }

        [global::System.ComponentModel.Description("Angle offset applied to result")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public float OffsetAngle
        {
            get
            {
                return sSize[(int)eAsize.oAngleOffset];
            }
            set
            {
                 sSize[(int)eAsize.oAngleOffset] = value;
                  
            }
        }

        [global::System.ComponentModel.Description("Maximum number of requested results")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public int MaxResults
        {
            get
            {
                return iOpr[(int)iOperate.oMaxResults];
            }
            set
            {
                iOpr[(int)iOperate.oMaxResults] = value;
                 
            }
        }

        [global::System.ComponentModel.Description("Output result if not found")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        [global::System.ComponentModel.Browsable(false)]
        public bool ResultOnNotFound
        {
            // Fixed at false. There is no setter.
            get
            {
                 
                return false;
            }
        }



        [global::System.ComponentModel.Browsable(false)]
        [global::System.ComponentModel.Category("3. Operation")]
        [global::System.ComponentModel.DefaultValue("")]
        [global::System.ComponentModel.Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(oVt[(int)oVisionTools.oRelTool]);
            }
            set
            {
                 // The link is cleared first, so a name that matches no tool leaves this tool
                 // unlinked.
                 oVt[(int)oVisionTools.oRelTool] = null;

                IVisionTool vt = GetRelativeTool(value);
                if (vt != null)
                {
                    // Position and angle are read before the new relative tool is linked and
                    // assigned again afterwards, so the same values are written back with the new
                    // link in place.
                    double xpos = XPos;
                    double ypos = YPos;
                    double theta = Angle;

                    oVt[(int)oVisionTools.oRelTool] = vt;

                    XPos = (float)xpos;
                    YPos = (float)ypos;
                    Angle = (float) theta;
                }
            }
        }

        [global::System.ComponentModel.Browsable(false)]
        public global::System.Collections.ArrayList RelativeToolList
        {
            get
            {
                // A new list is built on every call. It holds the linked tool, or is empty when no
                // tool is linked.
                global::System.Collections.ArrayList @base = new global::System.Collections.ArrayList();
                if (oVt[0] != null)
                {
                    @base.Add(oVt[0]);
                }
                return @base;
            }
        }

        [global::System.ComponentModel.Browsable(false)]
        [global::System.ComponentModel.Description("Select Result")]
        [global::System.ComponentModel.Category("5. Results Settings")]
        [global::System.ComponentModel.DefaultValue(0)]
        public int ResultSelect
        {
            get
            {
                return Result.ResultSelect;
            }
            set
            {
                Result.ResultSelect = (value);
            }
        }

        [global::System.ComponentModel.Description("X position of selected result")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public double ResultXPos
        {
            get
            {
                return Result.ResultXPos;
            }
        }

        [global::System.ComponentModel.Description("Y position of selected result")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public double ResultYPos
        {
            get
            {
                return Result.ResultYPos;
            }
        }

        [global::System.ComponentModel.Description("Angle of selected result")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public double ResultAngle
        {
            get
            {
                return Result.ResultAngle;
            }
        }

        [global::System.ComponentModel.Browsable(false)]
        [global::System.ComponentModel.Description("Number of results available")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public int ResultCount
        {
            get
            {
                return Result.ResultCount;
            }
        }

        [global::System.ComponentModel.Description("Tool Error Code")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public int ResultErrorCode
        {
            get
            {
                // When results are present, the selected result's error code is reported.
                // Otherwise the low 16 bits of pixelWindow's flags are returned, which needs
                // pixelWindow to have been created.
                if (NumberUtils.ConvertToBoolean(this.Result.ResultCount))
                    return this.Result.ResultErrorCode;
                else
                    return (int)pixelWindow.iResultFlags & 0xFFFF;
            }
        }

        [global::System.ComponentModel.Browsable(false)]
        [global::System.ComponentModel.Description("Tool Error String")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public string ResultErrorString
        {
            get
            {
                return Result.ResultSelected.ObjectErrorCodeString;
            }
        }

        [global::System.ComponentModel.Description("Actual Time (seconds)")]
        [global::System.ComponentModel.Category("6. Results")]
        [global::System.ComponentModel.DefaultValue(0)]
        public float ResultActualTime
        {
            get
            {
                // Reads slot 1 (ResultIndex.sActualTime) of the result's ResultsData.
                return Result.ResultsData[(int)ResultIndex.sActualTime];
            }
        }

        [global::System.ComponentModel.Browsable(false)]
        [global::System.ComponentModel.Description("Tool display mode")]
        [global::System.ComponentModel.Category("Display")]
        [global::System.ComponentModel.DefaultValue(0)]
        public ObmeRel.DisplayMode DisplayMode
        {
            get
            {
                // Forwards to pixelWindow, so both accessors need InitTool or InitToolProperties
                // to have run first.
                return pixelWindow.eDisplayMode;
            }
            set
            {
                this.pixelWindow.eDisplayMode = value;
            }
        }

        [global::System.ComponentModel.Browsable(false)]
        public ResultObject Result
        {
            get
            {
                return oResult;
            }
            set
            {
                oResult = value;
            }
        }

        #endregion

        #region '----Internal  Routines----

        /// <summary>
        /// Sets only the shape, result type and display scale. The image tool and the results list
        /// come later, from InitializeHandles and InitTool.
        /// </summary>
        public LightRecorder()
        {
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1;
        }

        /// <summary>
        /// Leaves InspectionResult untouched when pixelWindow reports SUCCESS and replaces it with
        /// pixelWindow's flags otherwise. Exceptions, for example from a null pixelWindow, are
        /// logged rather than thrown, so the caller's status keeps its value.
        /// </summary>
        private void InspectionTest(ref int InspectionResult)
        {
            try
            {
             
                sIns[(int)sInspect.oInsActual] = 0;
               
                if (pixelWindow.iResultFlags != CountPixels.ResultFlags.SUCCESS)
                {
                    sIns[(int)sInspect.oInsActual] = 0;
                    InspectionResult = (int)pixelWindow.iResultFlags;
                }
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        private void SetToolProperties()
        {
        }

        #endregion

        #region '----External Routines----

        /// <summary>
        /// Positions the measuring rectangle, records once or once per relative result, and returns
        /// the latest PerformOperation code. Repeat calls return that same code until ClearLinks
        /// clears IsComplete.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (IsComplete)
            {
                return oLastResult;
            }

            PointF pos = new PointF();
            float ang;

            SetToolProperties();

            if (oVt[(int)oVisionTools.oRelTool] != null)
            {
                // A tool linked to itself would call its own Doit again and again, so it returns 0
                // without running.
                if (oVt[(int)oVisionTools.oRelTool] == this)
                {
                    return 0;
                }
                // Calibration asks the relative tool for one result. Any other mode asks for all
                // of them, so each one can be recorded.
                if (oMode == OperationMode.VsCalibMode)
                {
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }

                // For a good relative result, PerformOperation adds a recording entry and, if it
                // succeeded, a position entry follows. A relative result whose low 16 error bits
                // are nonzero is added unchanged instead.
                if (oVt[(int)oVisionTools.oRelTool].Result.ResultCount > 0)
                {
                    this.Result.Results.Clear();
                    int i = 0;
                    // ResultSelect is 1-based, so the loop runs from 1 to ResultCount inclusive,
                    // and each selection changes the relative tool's ResultSelected.
                    for (i = 1; i <= oVt[(int)oVisionTools.oRelTool].Result.ResultCount; i++)
                    {
                        oVt[(int)oVisionTools.oRelTool].Result.ResultSelect = i;
                        // The tool's own Angle is added to the relative result's Theta. For
                        // example, a Theta of 30 plus an Angle of 5 gives a rectangle angle of 35.
                        ang = (float)(oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.Theta + Angle);
                        if ((oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectErrorCode & 0xFFFF) == 0)
                        {
                            // XPos and YPos are passed with the relative tool to
                            // vsGetWorldPosition, and the point it returns becomes the rectangle
                            // centre.
                            pos = CoordinateUtils.vsGetWorldPosition(oVt[(int)oVisionTools.oRelTool], XPos, YPos);
                            pixelWindow.tToolRect.dCenter[0] = pos.X;
                            pixelWindow.tToolRect.dCenter[1] = pos.Y;
                            pixelWindow.tToolRect.dAngle = ang;
                            pixelWindow.tToolRect.dWidth = sSize[(int)eAsize.oWidth];
                            pixelWindow.tToolRect.dHeight = sSize[(int)eAsize.oHeight];
                            // PerformOperation appends its recording entry before the position
                            // entry built below. A successful relative result therefore yields a
                            // recording entry followed by a position entry.
                            oLastResult = PerformOperation();
                            //// Call Inspection Test
                            iIns[(int)iInspect.oInsStt] = 0;
                            // The status starts at 0 and becomes pixelWindow's flags only when
                            // they are not SUCCESS.
                            InspectionTest(ref iIns[(int)iInspect.oInsStt]);
                            // A failed recording keeps its own entry, with the failure code, and
                            // adds no position entry.
                            if ((oLastResult & 0xFFFF) != 0)
                            {
                                continue;
                            }
                            VisionResult vsRes2 = new VisionResult();
                            // With any nonzero offset, OffsetX and OffsetY are passed to
                            // vsGetWorldPosition together with a result built from the rectangle's
                            // centre and angle, and OffsetAngle is added to the angle. With no
                            // offsets, the rectangle's pose is copied as it is.
                            if (OffsetX != 0 | OffsetY != 0 | OffsetAngle != 0)
                            {
                                PointF res = CoordinateUtils.vsGetWorldPosition(new VisionResult()
                                {
                                    Xpos = pixelWindow.tToolRect.dCenter[0],
                                    Ypos = pixelWindow.tToolRect.dCenter[1],
                                    Theta = pixelWindow.tToolRect.dAngle
                                },
                                                                                OffsetX, OffsetY);
                                vsRes2.Xpos = res.X;
                                vsRes2.Ypos = res.Y;
                                vsRes2.Theta = pixelWindow.tToolRect.dAngle + OffsetAngle;
                            }
                            else
                            {
                                vsRes2.Xpos = pixelWindow.tToolRect.dCenter[0];
                                vsRes2.Ypos = pixelWindow.tToolRect.dCenter[1];
                                vsRes2.Theta = pixelWindow.tToolRect.dAngle;
                            }
                            // The position entry carries a one-slot data array. The recorded
                            // samples are in the entry that PerformOperation added just before it.
                            vsRes2.sData = new float[1];
                            vsRes2.InspectStatus = iIns[(int)iInspect.oInsStt];
                            if (oVt[(int)oVisionTools.oRelTool] != null)
                            {
                                // ObjectID and ObjectIndex come from the relative tool's Result
                                // object, not from its selected entry.
                                vsRes2.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ObjectID;
                                vsRes2.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ObjectIndex;
                            }
                            vsRes2.ObjectErrorCode = (int)pixelWindow.iResultFlags;
                            this.Result.Results.Add(vsRes2);
                            // ReturnOne stops after the first relative result that recorded
                            // successfully. Other modes go on to the next relative result.
                            if (rMode != ReturnMode.VsReturnOne)
                            {
                                continue;
                            }
                            break;
                        }
                        // The entry added here is the relative tool's ResultSelected object
                        // itself, so each failed find still appears once in this tool's results.
                        VisionResult vsRes1 = new VisionResult();
                        vsRes1 = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected;
                        this.Result.Results.Add(vsRes1);
                    }
                }
                else
                {
                    // With no relative results, the list is cleared, no recording runs, and
                    // oLastResult keeps its previous value.
                    ang = 0;
                    this.Result.Results.Clear();
                }
            }
            else
            {
                // Without a relative tool, the rectangle is placed at XPos and YPos, with the
                // angle taken from sSize slot 4.
                pos = new PointF(XPos, YPos);
                ang = sSize[(int)eAsize.oAngle];
                pixelWindow.tToolRect.dCenter[0] = pos.X;
                pixelWindow.tToolRect.dCenter[1] = pos.Y;
                pixelWindow.tToolRect.dAngle = ang;
                pixelWindow.tToolRect.dWidth = sSize[(int)eAsize.oWidth];
                pixelWindow.tToolRect.dHeight = sSize[(int)eAsize.oHeight];
                this.Result.Results.Clear();
                // Here, as in the relative branch, the return value of PerformOperation becomes
                // the tool result.
                oLastResult = PerformOperation();
                // InspectionTest is not run in this branch. The status is only reset to 0.
                iIns[(int)iInspect.oInsStt] = 0;
            }
            // The run is marked complete even when PerformOperation failed, so the failure code is
            // returned again until ClearLinks runs.
            IsComplete = true;
            return oLastResult;
        }

        /// <summary>
        /// Prepares for the next Doit. IsComplete is always cleared. Results, oLastResult and the
        /// relative tool's own ClearLinks are handled only in run mode and only when a tool is
        /// linked. Calibration mode just marks the relative tool incomplete so it runs again.
        /// Returns 0.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            if (oVt[0] != null)
            {
                if (Mode == OperationMode.VsCalibMode)
                {
                    oVt[0].IsComplete = false;
                }
                else if (Mode == OperationMode.VsRunMode)
                {
                    Result.Results.Clear();
                    oLastResult = 0;
                    oVt[0].ClearLinks(Mode);
                }
            }
            return default;
        }

        public int ClearRelTool(IVisionTool vsTool)
        {
            // Only the tool currently linked is unlinked. Any other tool leaves the link
            // unchanged. Returns 0.
            if (vsTool == oVt[0])
            {
                oVt[0] = null;
            }
            return default;
        }

        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            // The base sets up the handles first, then a fresh results list is created. Clone
            // calls this before InitTool.
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new global::System.Collections.ArrayList();
        }

        public int InitTool()
        {
            // Builds pixelWindow on the current camera image with an empty rectangle, then copies
            // the stored position, size and angle into it. Returns 0.
            var camImage = CameraImage.ImageHandle;
            vbVsToolRect rect = new vbVsToolRect();
            rect.dCenter = new double[2];
            pixelWindow = new ObmeRel.CountPixels(
                camImage.oCamImage,
                ObmeRel.CountPixels.Mode.MODE_SIMPLE_COUNT,
                (int)ObmeRel.ImageFormat.FLOATMONO32F,
                rect,
                1);

            pixelWindow.tToolRect.dCenter[0] = sSize[(int)eAsize.oXpos];
            pixelWindow.tToolRect.dCenter[1] = sSize[(int)eAsize.oYpos];
            pixelWindow.tToolRect.dWidth = sSize[(int)eAsize.oWidth];
            pixelWindow.tToolRect.dHeight = sSize[(int)eAsize.oHeight];
            pixelWindow.tToolRect.dAngle = sSize[(int)eAsize.oAngle];
            // The mode set here replaces the MODE_SIMPLE_COUNT given at construction.
            pixelWindow.eMode = CountPixels.Mode.MODE_CHECK_VALUE;
            pixelWindow.eDisplayMode = ObmeRel.DisplayMode.VISIONDISPLAYTOOL;
            Result.Results = new global::System.Collections.ArrayList();
            return default;
        }

        /// <summary>
        /// Sets defaults for a new tool: gold markers at scale 1, result graphics at 0, MAX mode
        /// and a 3-second recording. It also creates pixelWindow in MODE_CHECK_VALUE and has
        /// VisionToolUtils set up the rectangular ROI for the hardware camera.
        /// </summary>
        public void InitToolProperties()
        {
            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = 1;
            iOpr[(int)iOperate.oShowResults] = 0;
            var camImage = CameraImage.ImageHandle;
            vbVsToolRect rect = new vbVsToolRect();
            rect.dCenter = new double[2];
            pixelWindow = new ObmeRel.CountPixels(
                camImage.oCamImage,
                ObmeRel.CountPixels.Mode.MODE_CHECK_VALUE,
                (int)ObmeRel.ImageFormat.FLOATMONO32F,
                rect,
                1);
            pixelWindow.eDisplayMode = ObmeRel.DisplayMode.VISIONDISPLAYTOOL;
            GrayMode = oprMode.MAX;
            RecordTime = 3;

            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases pixelWindow if it was created.
            pixelWindow?.Dispose();
        }

        #endregion

        #region '----Other Routines----

        public IVisionTool Clone()
        {
            // The copy is bound to the same vision system, log service and camera and gets its own
            // pixelWindow before any settings are copied. Results and IsComplete are not copied.
            LightRecorder copy = new LightRecorder();
            copy.InitializeHandles(VisionSystem, LogService, CameraNumber);
            copy.InitTool();
            copy.Name = Name;
            copy.Angle = Angle;
            copy.DisplayMode = DisplayMode;
            copy.Height = Height;
            copy.OffsetAngle = OffsetAngle;
            copy.OffsetX = OffsetX;
            copy.OffsetY = OffsetY;
            // RelativeToolName is assigned before XPos and YPos, so the final position values are
            // set with the link already in place. Angle, set earlier, is read and rewritten by the
            // RelativeToolName setter.
            copy.RelativeToolName = RelativeToolName;
            copy.ShowResults = ShowResults;
            copy.Width = Width;
            copy.XPos = XPos;
            copy.YPos = YPos;
            copy.DesiredSampleRate = DesiredSampleRate;
            copy.RecordTime = RecordTime;
            copy.GrayMode = GrayMode;
            copy.ResultDisplayColor = ResultDisplayColor;
            copy.ResultDisplayScale = ResultDisplayScale;
            return copy;
        }

        #endregion

        /// <summary>
        /// Runs one recording and appends it to Result.Results. It returns 0 on success, -4019 when
        /// AcquireImage throws, -4015 when the measuring tool's DoIt returns nonzero, and -999 when
        /// any other exception escapes.
        /// </summary>
        private int PerformOperation()
        {
            int iRet = 0;
            double sampleStart;
            ObmeRel.CountPixels FirstTool = null;

            try
            {
                // init tools inspection properties 
                vbVsToolRect tRect;
                // The rectangle is centred where Doit placed pixelWindow (XPos and YPos, or the
                // position found through a relative tool) and has no angle.
                tRect = new vbVsToolRect() { dCenter = new double[2] };
                // Counts filled slots of sData, two per sample.
                int dataCounter = 0;



                tRect.dCenter[0] = pixelWindow.tToolRect.dCenter[0];
                tRect.dCenter[1] = pixelWindow.tToolRect.dCenter[1];
                // Width and Height come from the properties, not from pixelWindow's rectangle.
                tRect.dWidth = Width;
                tRect.dHeight = Height;


                VisionResult recordingResult = new VisionResult();
                // Room for 5000 samples of two slots each, plus one spare slot. The counter check
                // below stops the loop before index 10000 is reached.
                recordingResult.sData = new float[10000 + 1];

                bool acquired = true;

                try
                {
                    // A first acquisition must succeed before the measuring tool is built on the
                    // camera image. If it throws, no samples are taken and the entry keeps a
                    // one-slot array with error -4019.
                    CameraImage.AcquireImage();
                }
                catch
                {
                    iRet = -4019;
                    acquired = false;
                }

                if (acquired)
                {
                    // A separate measuring tool is created for each recording on the recording
                    // rectangle, and it is disposed after the entry is added.
                    FirstTool = new ObmeRel.CountPixels(CameraImage.ImageHandle.oCamImage, ObmeRel.CountPixels.Mode.MODE_CHECK_VALUE, (int)ObmeRel.ImageFormat.FLOATMONO32F, tRect, NumberUtils.ConvertToInteger(true));

                    // Timing starts before the second acquisition, so that acquisition counts
                    // against RecordTime.
                    Stopwatch sw = Stopwatch.StartNew();

                    try
                    {
                        CameraImage.AcquireImage();
                    }
                    catch
                    {
                        iRet = -4019;
                        acquired = false;
                    }

                    if (acquired)
                    {
                        Console.WriteLine("Entering WHILE LOOP");
                        iRet = 0;
                        dataCounter = 0;

                        while (true)
                        {
                            sampleStart = sw.ElapsedMilliseconds;

                            // The time limit is checked only at the start of each pass, so the
                            // last sample can end past it. For example, a RecordTime of 3 gives a
                            // 3000 ms limit.
                            if (sampleStart > RecordTime * 1000)
                            {
                                break;
                            }

                            try
                            {
                                CameraImage.AcquireImage();
                            }
                            catch
                            {
                                iRet = -4019;
                                break;
                            }

                            // Any nonzero return from the measurement stops the recording with
                            // -4015. Samples already stored are kept.
                            if (FirstTool.DoIt() != 0)
                            {
                                iRet = -4015;
                                break;
                            }

                            // Even slots hold the measured value: the maximum or minimum pixel
                            // value, or the mean rounded to a whole number, so a mean of 12.6 is
                            // stored as 13.
                            switch (GrayMode)
                            {
                                case oprMode.MAX:
                                    {
                                        recordingResult.sData[dataCounter] = FirstTool.iMaxPixelVal;
                                        break;
                                    }

                                case oprMode.MEAN:
                                    {
                                        recordingResult.sData[dataCounter] = (int)Math.Round(FirstTool.dMean);
                                        break;
                                    }

                                case oprMode.MIN:
                                    {
                                        recordingResult.sData[dataCounter] = FirstTool.iMinPixelVal;
                                        break;
                                    }
                            }

                            // Pads the sample to at least DesiredSampleRate ms from sampleStart.
                            // The inner loop repeats because the rounded sleep time can fall
                            // short, for example 0.4 ms rounds to 0.
                            if (DesiredSampleRate > 0)
                            {
                                while ((sw.ElapsedMilliseconds - sampleStart) < DesiredSampleRate)
                                {
                                    double sleepTime = (DesiredSampleRate - (sw.ElapsedMilliseconds - sampleStart));
                                    if (sleepTime >= 0)
                                    {
                                        global::System.Threading.Thread.Sleep((int)Math.Round(sleepTime));
                                    }
                                }
                            }

                            // Odd slots hold the whole duration of that sample in milliseconds,
                            // acquisition, measurement and padding included. With
                            // DesiredSampleRate 10 and a 4 ms measurement, this is at least 10.
                            recordingResult.sData[dataCounter + 1] = (int)Math.Round(sw.ElapsedMilliseconds - sampleStart);

                            dataCounter = dataCounter + 2;

                            // dataCounter steps 0, 2, 4 and so on. It reaches 10000 after 5000
                            // samples, which stops the loop with index 9999 as the last slot
                            // written.
                            if (dataCounter > 9999)
                                break;
                        }
                    }
                }
                
                // After the loop, dataCounter is twice the number of samples. For example, 3
                // samples give 6, which becomes 5 here, and the array below is resized to 6
                // entries, the last duration included. With no samples it stays 0 and the array
                // keeps one entry.
                if (dataCounter > 1)
                {
                    dataCounter -= 1;
                }

                Array.Resize(ref recordingResult.sData, dataCounter + 1);

                // The entry carries the rectangle centre, the tool's Angle, and iRet as its error
                // code, which Doit then checks through its low 16 bits.
                recordingResult.Xpos = tRect.dCenter[0];
                recordingResult.Ypos = tRect.dCenter[1];
                recordingResult.Theta = Angle;
                recordingResult.ObjectErrorCode = iRet;




                // The entry is added even when acquisition failed, so every call that reaches this
                // line leaves exactly one recording entry.
                Result.Results.Add(recordingResult);
                FirstTool?.Dispose();
                Console.WriteLine("Returning From Sense");
                return iRet;
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into -999. Its low 16 bits are nonzero, so Doit
                // treats it as a failed recording.
                Log(e);
                return -999;
            }
        }
    }
}
