using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.Utils;
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using ObmeRel.System;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// This tool calculates the best matching line over the edges detected within its search region.
    /// </summary>
    [Serializable()]
    public class LineFitter : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        /// <summary>
        /// The type of inspection to be performed (using indexes to iInspect array)
        /// </summary>
        public enum LFInspectType
        {
            /// <summary>No inspection is performed</summary>
            NONE = 0,
            /// <summary>The RMS is compared to the min and max inspection values</summary>
            RESULT_RMS = 1,
            /// <summary>The Angle is compared to the min and max inspection values</summary>
            RESULT_ANGLE = 2,
            /// <summary>The number of edges found is compared to the min and max inspection values</summary>
            RESULT_NUM_EDGES_FOUND = 3,
            /// <summary>The number of edges used is compared to the min and max inspection values</summary>
            RESULT_NUM_EDGES_USED = 4  
        };

        /// <summary>
        /// Created in InitializeHandles. It stays null until then.
        /// </summary>
        private ObmeRel.LineFitter lineFitter;

        #region Parameter Enumerators

        /// <summary>This index into the sInspect() array provides the minimum inspection value</summary>
        public enum sInspect
        {
            /// <summary>index to set/get the inspection min</summary>
            oInsMin = 0,
            /// <summary>index to set/get the inspection max</summary>
            oInsMax = 1,
            /// <summary>index to set/get the inspection actual</summary>
            oInsActual = 2
        }


        /// <summary>This index into the iInspect() array provides the inspection type</summary>
        public enum iInspect
        {
            /// <summary>index to set/get the inspection type</summary>
            oInsType = 0,
            /// <summary>index to set/get the inspect label type</summary>
            oInsLabelType = 1,
            /// <summary>index to set/get the inspection status</summary>
            oInsStt = 2
        }

        /// <summary>This index into the sOperate() array provides the filter settings</summary>
        public enum sOperate
        {
            /// <summary>index to set/get the sigma filter value</summary>
            oSigmaFilter = 0,
            /// <summary>index to set/get the min filter distance</summary>
            oMinFilterDist = 1,
            /// <summary>index to set/get the allowed angular range</summary>
            oAllowedAngularRange = 2
        }

        /// <summary>This index into the iOperate() array provides the operating properties</summary>
        public enum iOperate
        {
            /// <summary>index to set/get the edge threshold</summary>
            oEdgeThresh = 1,
            /// <summary>index to set/get the maxedge points</summary>
            oMaxEdgePoints = 2,
            /// <summary>index to set/get the max iterations</summary>
            oMaxIterations = 3,
            /// <summary>index to set/get the edges used</summary>
            oWhichEdge = 4,
            /// <summary>index to set/get the bias filter</summary>
            oBiasFilter = 5,
            /// <summary>index to set/get the display results flag</summary>
            oShowResults = 6,
            /// <summary>index to set/get the max results count</summary>
            oMaxResults = 7,
            /// <summary>index to set/get the minimum percent of edges that must be present for a single result</summary>
            oMinPercentEdges = 8,
            /// <summary>Flag to enable/display the edge points in a result</summary>
            oDisplayPoints = 9,
            /// <summary>index to get the state of the result on not found flag</summary>
            oResultOnNotFound = 10

        }

        /// <summary>To use this enumator, Reference this as (int)ResultIndex.sRMS</summary>
        public enum ResultIndex
        {
            /// <summary>RMS value calculated by tool</summary>
            sRMS,
            /// <summary>Number of edges found by tool</summary>
            iNumEdgesFound,
            /// <summary>Number of edges used in calculation by tool</summary>
            iNumEdgesUsed               //#edges used for calc that where filtered in/out by either filtering method
        };

        /// <summary>Description for the VisionTools() array</summary>
        public enum oVisionTools
        {
            /// <summary>To use this enumator, Reference this as otools.RelTool</summary>
            oRelTool = 0
        }

        #endregion

        #region Variables
        private ResultObject oResult = new ResultObject();
        private IVisionTool[] oVt = new IVisionTool[1];
        /// <summary>
        /// The inspection and operating arrays are sized 11. They are indexed by the sInspect,
        /// iInspect, sOperate and iOperate enums, and not every slot is used.
        /// </summary>
        private float[] sIns = new float[11];
        private int[] iIns = new int[11];
        private float[] sOpr = new float[11];
        private int[] iOpr = new int[11];
        private bool oIsComplete;
        private int oLastResult;
        #endregion

        /// <summary>
        /// Initializes all the parameters for the tool.  Uses the same default settings as the C functions.
        /// </summary>
        public LineFitter()
        {
            ImageBufferAccessType = ImageBufferType.Vis4;
            ToolShape = Shape.Rectangle;

            ResultType = VsResultType.LINE;
            ResultDisplayScale = 1.0;
        }

        #region IVisionTool Members

        /// <summary>This flags the tool as complete or not complete</summary>
        [Browsable(false)]
        [Description("Vision tool has been executed")]
        [Category("Status")]
        [DefaultValue(false)]
        public bool IsComplete
        {
            get
            {
                return oIsComplete;
            }
            set
            {
                oIsComplete = value;
            }
        }

        /// <summary>The results of the tool</summary>
        [Browsable(false)]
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

        /// <summary>Width of the tool region</summary>
        [Description("Width of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0.0f)]
        public float Width { get; set; }

        /// <summary>Height of the tool region</summary>
        [Description("Height of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0.0f)]
        public float Height { get; set; }

        /// <summary>The minimum value for the inspection</summary>
        [Description("Inspect Min Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0.0f)]
        public float InspectMin
        {
            get
            {
                return sIns[(int)sInspect.oInsMin];
            }
            set
            {
                sIns[(int)sInspect.oInsMin] = value;
            }
        }

        /// <summary>The maximum value for the inspection</summary>
        [Description("Inspect Max Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0.0f)]
        public float InspectMax
        {
            get
            {
                return sIns[(int)sInspect.oInsMax];
            }
            set
            {
                sIns[(int)sInspect.oInsMax] = value;
            }
        }

        /// <summary>The result graphics to show</summary>
        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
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

        /// <summary>The color to use when rendering the result markers</summary>
        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        /// <summary>The scale for the size of the result</summary>
        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings")]
        [DefaultValue(0.0)]
        public double ResultDisplayScale { get; set; }

        /// <summary>X offset applied to the result</summary>
        [Description("X offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0.0f)]
        public float OffsetX { get; set; }

        /// <summary>Y offset applied to the result</summary>
        [Description("Y offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0.0f)]
        public float OffsetY { get; set; }

        /// <summary>Angle offset applied to the result</summary>
        [Description("Angle offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0.0f)]
        public float OffsetAngle { get; set; }

        /// <summary>Maximum number of requested results</summary>
        [Browsable(false)]
        [Description("Maximum number of requested results")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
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

        /// <summary>Flag to output a result when the line is not found</summary>
        [Browsable(true)]
        [Description("Output result if not found")]
        [Category("5. Results Settings")]
        [DefaultValue(false)]
        public bool ResultOnNotFound
        {
            get
            {
                return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotFound]);
            }
        }

        /// <summary>The list of tools this tool is relative to</summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList list = new ArrayList();
                // The relative list holds at most one tool, the single parent slot.
                if (oVt[(int)oVisionTools.oRelTool] != null)
                {
                    list.Add(oVt[(int)oVisionTools.oRelTool]);
                }
                return list;
            }
        }

        /// <summary>
        /// This method causes the tool to run
        /// </summary>
        /// <param name="oMode">The operation mode of the tool</param>
        /// <param name="rMode">The size of the return array.</param>
        /// <param name="isRemote">Flag for whether the command was sent by remote command.</param>
        /// <returns>The result flags of the last line fit</returns>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            PointF LineCenter;
            float LineAngle;

            // Once the tool has run, later calls return the cached flags without fitting again.
            // ClearLinks resets IsComplete so the next Doit runs a fresh fit.
            if (IsComplete)         // Tool already executed, use results
            {
                return oLastResult;
            }

            // Initialize
            iOpr[(int)iOperate.oResultOnNotFound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);
            LineCenter = new PointF(); //point indexes the x and y. PReturn defined below

            // Initalize result state
            iOpr[(int)iOperate.oResultOnNotFound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);

            SetToolProperties();

            if (oVt[(int)oVisionTools.oRelTool] != null)     //relative to another tool
            {
                // A tool set relative to itself returns 0 here, before IsComplete is set. It never
                // recurses into its own Doit and never produces results.
                if (oVt[(int)oVisionTools.oRelTool] == this) // catch possible recursion
                {
                    return 0;
                }

                // In setup mode the parent tool is asked for only one result. In any other mode it
                // is asked for all of them, so this tool fits one line per parent result.
                if (oMode == OperationMode.VsSetupMode) // setup 1 set results
                {
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }

                if (oVt[(int)oVisionTools.oRelTool].Result.ResultCount > 0)
                {
                    // Clear the previous results
                    Result.Results.Clear();

                    // ResultSelect is 1-based, so the loop runs from 1 to ResultCount inclusive.
                    // Each pass moves the parent's ResultSelected to the next entry.
                    for (int i = 1; i <= oVt[(int)oVisionTools.oRelTool].Result.ResultCount; i++)
                    {
                        oVt[(int)oVisionTools.oRelTool].Result.ResultSelect = i;

                        // Create the line parameters
                        LineAngle = (float)(oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.Theta + Angle);
                        // Only the low 16 bits of the parent's error code decide whether the
                        // parent result counts as found. Any flags in the upper bits are ignored
                        // here.
                        if ((oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectErrorCode & 0xFFFF) == 0)
                        {
                            // NOTE: Camera image handle must be set before calling this function!
                            LineCenter = CoordinateUtils.vsGetWorldPosition(oVt[(int)oVisionTools.oRelTool], XPos, YPos);

                            lineFitter.tToolRect.dCenter[0] = LineCenter.X;
                            lineFitter.tToolRect.dCenter[1] = LineCenter.Y;
                            lineFitter.tToolRect.dAngle = LineAngle;
                            lineFitter.tToolRect.dWidth = Width;
                            lineFitter.tToolRect.dHeight = Height;

                            lineFitter.FitLine();

                            // In the relative branch oLastResult is overwritten on every pass.
                            // Doit returns the flags of the last line fitted, not a combined
                            // value.
                            oLastResult = (int)lineFitter.iResultFlags;

                            // Check line inspection boudaries
                            iIns[(int)iInspect.oInsStt] = 0;
                            InspectionTest(ref iIns[(int)iInspect.oInsStt]);

                            // As with the parent, a fit counts as found when the low 16 bits of
                            // its flags are zero, even if upper-bit flags are set.
                            if ((oLastResult & 0xFFFF) == 0)
                            {
                                // Line found, output the fitted line
                                VisionResult r = new VisionResult();
                                // Offsets are measured in the frame of the fitted line, not in
                                // image axes. OffsetAngle is simply added: a found angle of 10
                                // with an OffsetAngle of 2 gives a Theta of 12.
                                if (OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0)
                                {
                                    PointF offsetPos = CoordinateUtils.vsGetWorldPosition(new VisionResult() { Xpos = lineFitter.dFoundCenter[0], Ypos = lineFitter.dFoundCenter[1], Theta = lineFitter.dFoundAngle }, OffsetX, OffsetY);
                                    r.Xpos = offsetPos.X;
                                    r.Ypos = offsetPos.Y;
                                    r.Theta = lineFitter.dFoundAngle + OffsetAngle;
                                }
                                else
                                {
                                    r.Xpos = lineFitter.dFoundCenter[0];
                                    r.Ypos = lineFitter.dFoundCenter[1];
                                    r.Theta = lineFitter.dFoundAngle;
                                }
                                // The sData layout follows ResultIndex: [0] RMS, [1] edges found,
                                // [2] edges used.
                                r.sData = new float[5];
                                r.sData[1] = lineFitter.sNumEdgesFound;
                                r.sData[2] = lineFitter.sNumEdgesUsed;
                                r.sData[0] = (float)lineFitter.dRMS;
                                r.InspectStatus = iIns[(int)iInspect.oInsStt];
                                r.InspectActual = sIns[(int)iInspect.oInsStt];
                                if (oVt[(int)oVisionTools.oRelTool] != null)
                                {
                                    r.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ObjectID;
                                    r.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ObjectIndex;
                                }
                                r.ObjectErrorCode = (int)lineFitter.iResultFlags;
                                Result.Results.Add(r); // output result

                                // With VsReturnAll the loop continues to the next parent result.
                                // With VsReturnOne it stops after the first line found. Failed
                                // fits never stop the loop early.
                                if (rMode != ReturnMode.VsReturnOne)
                                {
                                    continue; // Get next result
                                }
                                break; // Only 1 result required
                            }

                            // When an inspection type is set, a fit that is not found still adds
                            // an entry. That entry holds the search rectangle rather than a line
                            // and is marked as failed through InspectStatus.
                            if (iIns[(int)iInspect.oInsType] != (int)LFInspectType.NONE)
                            { // Tool failed inpection, add data to the VisionResult array
                                VisionResult q = new VisionResult();
                                q.Xpos = lineFitter.tToolRect.dCenter[0];
                                q.Ypos = lineFitter.tToolRect.dCenter[1];
                                q.Theta = lineFitter.tToolRect.dAngle;
                                if (oVt[(int)oVisionTools.oRelTool] != null)
                                {
                                    q.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectID;
                                    q.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectIndex;
                                }
                                q.sData = new float[3];
                                q.iData = new int[5];
                                q.sData[1] = lineFitter.sNumEdgesFound;
                                q.sData[2] = lineFitter.sNumEdgesUsed;
                                q.sData[0] = (float)lineFitter.dRMS;
                                q.InspectStatus = NumberUtils.ConvertToInteger(true);
                                q.InspectActual = sIns[(int)iInspect.oInsStt];
                                q.ObjectErrorCode = (int)lineFitter.iResultFlags;

                                Result.Results.Add(q); // output result
                            }
                            else if (ResultOnNotFound)
                            {
                                // Output a result with the search line since the tool did not find the edge
                                VisionResult m = new VisionResult();
                                m.Xpos = lineFitter.tToolRect.dCenter[0];
                                m.Ypos = lineFitter.tToolRect.dCenter[1];
                                m.Theta = lineFitter.tToolRect.dAngle;
                                if (oVt[(int)oVisionTools.oRelTool] != null)
                                {
                                    m.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectID;
                                    m.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectIndex;
                                }
                                m.sData = new float[3];
                                m.iData = new int[5];
                                m.sData[1] = lineFitter.sNumEdgesFound;
                                m.sData[2] = lineFitter.sNumEdgesUsed;
                                m.sData[0] = (float)lineFitter.dRMS;
                                m.InspectStatus = NumberUtils.ConvertToInteger(true);
                                m.InspectActual = sIns[(int)iInspect.oInsStt];
                                // -4024 marks an entry that was produced because the line was not
                                // found, as opposed to a real fit.
                                m.ObjectErrorCode = -4024; // not found flag

                                Result.Results.Add(m);
                            }
                        }
                        else // result on not found
                        {
                            // copy RelTool result to output ARRAY here
                            Result.Results.Add(oVt[(int)oVisionTools.oRelTool].Result.ResultSelected);
                        }
                    }
                }
                else
                {
                    // No parent results means no search is made, and this tool's output is left
                    // empty.
                    LineAngle = 0;

                    // Clear the previous results
                    Result.Results.Clear();
                }
            }
            else
            {
                // With no relative tool, XPos, YPos and Angle are used directly as image
                // coordinates.
                LineCenter = new PointF(XPos, YPos);
                LineAngle = Angle;

                lineFitter.tToolRect.dCenter[0] = LineCenter.X;
                lineFitter.tToolRect.dCenter[1] = LineCenter.Y;
                lineFitter.tToolRect.dAngle = LineAngle;
                lineFitter.tToolRect.dWidth = Width;
                lineFitter.tToolRect.dHeight = Height;

                // Here FitLine's return value is used as the result flags. The relative branch
                // reads iResultFlags instead.
                oLastResult = lineFitter.FitLine();

                // Check line inspection boudaries
                iIns[(int)iInspect.oInsStt] = 0;
                InspectionTest(ref iIns[(int)iInspect.oInsStt]);

                // Get the results and add it to the results VisionResult array
                Result.Results.Clear();

                //Check that the fitted line is not a "found but failed" or a "RoNF"
                if ((oLastResult == 0) || ((oLastResult & 0xFFFF) == 0))
                {
                    VisionResult s = new VisionResult();
                    if (OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0)
                    {
                        PointF offsetPos = CoordinateUtils.vsGetWorldPosition(new VisionResult() { Xpos = lineFitter.dFoundCenter[0], Ypos = lineFitter.dFoundCenter[1], Theta = lineFitter.dFoundAngle }, OffsetX, OffsetY);
                        s.Xpos = offsetPos.X;
                        s.Ypos = offsetPos.Y;
                        s.Theta = lineFitter.dFoundAngle + OffsetAngle;
                    }
                    else
                    {
                        s.Xpos = lineFitter.dFoundCenter[0];
                        s.Ypos = lineFitter.dFoundCenter[1];
                        s.Theta = lineFitter.dFoundAngle;
                    }
                    s.sData = new float[3];
                    s.iData = new int[5];
                    s.InspectStatus = iIns[(int)iInspect.oInsStt];
                    s.InspectActual = sIns[(int)iInspect.oInsStt];
                    s.ObjectErrorCode = (int)lineFitter.iResultFlags;

                    // s is added before its sData values are filled in. The list holds the same
                    // object, so the values set below are visible in the stored result.
                    Result.Results.Add(s);

                    s.sData[1] = lineFitter.sNumEdgesFound;
                    s.sData[2] = lineFitter.sNumEdgesUsed;
                    s.sData[0] = (float)lineFitter.dRMS;

                }
                // if fitted line was NG and the result on not found flag is true
                else if (ResultOnNotFound)
                {
                    // The not-found entry uses the search rectangle, and InspectActual is 0
                    // because no line was measured.
                    VisionResult n = new VisionResult();
                    n.Xpos = lineFitter.tToolRect.dCenter[0];
                    n.Ypos = lineFitter.tToolRect.dCenter[1];
                    n.Theta = lineFitter.tToolRect.dAngle;
                    n.sData = new float[3];
                    n.iData = new int[5];
                    n.sData[1] = lineFitter.sNumEdgesFound;
                    n.sData[2] = lineFitter.sNumEdgesUsed;
                    n.sData[0] = (float)lineFitter.dRMS;
                    n.InspectStatus = NumberUtils.ConvertToInteger(true);
                    n.InspectActual = 0;
                    n.ObjectErrorCode = -4024; // not found flag

                    Result.Results.Add(n);
                }
            }

            // IsComplete is set only after results are built, so a tool that returns early stays
            // incomplete.
            IsComplete = true;
            return oLastResult;
        }
        /// <summary>
        /// Clears the tool and related tool status
        /// </summary>
        /// <param name="Mode">The operation mode of the tool</param>
        /// <returns>0</returns>
        public int ClearLinks(OperationMode Mode)
        {
            // Marks this tool for a fresh run. It always returns 0.
            IsComplete = false;

            if (oVt[(int)oVisionTools.oRelTool] != null)
            {
                switch (Mode)
                {
                    // In setup mode only the parent's completion flag is reset. Its results are
                    // kept, and the chain is not walked further.
                    case OperationMode.VsSetupMode:
                        oVt[(int)oVisionTools.oRelTool].IsComplete = false;
                        break;
                    // In run mode this tool's results and last flags are cleared, and the parent
                    // is cleared recursively. This resets every tool up the relative chain.
                    case OperationMode.VsRunMode:
                        Result.Results.Clear();
                        oLastResult = 0;
                        oVt[(int)oVisionTools.oRelTool].ClearLinks(Mode);
                        break;
                }
            }

            return 0;
        }
        /// <summary>
        /// This method clears the specified tool offset
        /// </summary>
        /// <param name="vsTool">The IVision object to clear</param>
        /// <returns>N/A</returns>
        public int ClearRelTool(IVisionTool vsTool)
        {
            // The link is removed only when the given tool is the current parent; comparison is by
            // reference.
            if (vsTool == oVt[(int)oVisionTools.oRelTool])
            {
                oVt[(int)oVisionTools.oRelTool] = null;
            }

            return 0;
        }

        /// <summary>
        /// Initializes the tool with the given parameters
        /// </summary>
        /// <param name="visionSystem">IVisionSystem object</param>
        /// <param name="logService">LogService object</param>
        /// <param name="cameraNumber">Which hardware camera this tool is mounted to.</param>
        public override void InitializeHandles(VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            // The base handles must be set first, because CameraImage is read just below.
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            // Results must be a valid list before Doit clears or adds to it.
            Result.Results = new ArrayList(); //reqd for results later

            ObmeRel.CamImage tempCamImage = CameraImage.ImageHandle;
            // The low-level fitter is bound to the camera image here. Every member that touches
            // lineFitter, including the SigmaFilter setter, needs this call to have happened
            // first.
            lineFitter = new ObmeRel.LineFitter(tempCamImage.oCamImage);
        }
        /// <summary>
        /// This method initializes the Line Fitter tool object.  This must be called after
        /// the handles are setup from InitializeHandles().  This is a necessary tool initialization
        /// step that sets up the VisionTool data structure with all the properties set.
        /// </summary>
        /// <returns>0 (not used).</returns>
        public int InitTool()
        {
            lineFitter.tToolRect.dCenter[0] = XPos;
            lineFitter.tToolRect.dCenter[1] = YPos;
            lineFitter.tToolRect.dWidth = Width;
            lineFitter.tToolRect.dHeight = Height;
            lineFitter.tToolRect.dAngle = Angle;

            lineFitter.sBiasFilter = (ObmeRel.LineFitter.BiasFilter)iOpr[(int)iOperate.oBiasFilter];
            lineFitter.sMaxEdgePoints = (short)iOpr[(int)iOperate.oMaxEdgePoints];
            lineFitter.sMaxIterations = (short)iOpr[(int)iOperate.oMaxIterations];
            lineFitter.dSigmaFilter = sOpr[(int)sOperate.oSigmaFilter];
            lineFitter.dMinFilterDist = sOpr[(int)sOperate.oMinFilterDist];
            lineFitter.sThresh = (short)iOpr[(int)iOperate.oEdgeThresh];
            lineFitter.sUseWhichEdges = (ObmeRel.LineFitter.UseWhichEdges)iOpr[(int)iOperate.oWhichEdge];

            // A zero minimum percent means the value was never set. In that case the fitter's own
            // default is copied back into the tool; otherwise the tool's value is pushed down.
            if(iOpr[(int)iOperate.oMinPercentEdges] == 0)
            {
                iOpr[(int)iOperate.oMinPercentEdges] = lineFitter.iMinPercentEdges;
            }
            else
            {
                lineFitter.iMinPercentEdges = iOpr[(int)iOperate.oMinPercentEdges];
            }

            // A zero angular range is treated as unset in the same way, and the fitter's default
            // is taken.
            if(sOpr[(int)sOperate.oAllowedAngularRange] == 0)
            {
                sOpr[(int)sOperate.oAllowedAngularRange] = (float)lineFitter.dAllowedAngularRange;
            }
            else
            {
                lineFitter.dAllowedAngularRange = sOpr[(int)sOperate.oAllowedAngularRange];
            }
            
        
            // The display mode is always forced here, whatever the tool's settings.
            lineFitter.eDisplayMode = ObmeRel.DisplayMode.DISPLAY_ALL_IMAGES;

            return 0;
        }
        /// <summary>
        /// This method initializes the LineFitter settable properties.
        /// </summary>
        public void InitToolProperties()
        {
            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
            // The show-results code is written straight into the operating array, bypassing the
            // ShowResults property.
            iOpr[(int)iOperate.oShowResults] = 2;
            lineFitter.eDisplayMode = ObmeRel.DisplayMode.DISPLAY_ALL_IMAGES;

            // The tool's properties are seeded from the low-level fitter's current values. This
            // means lineFitter must already exist.
            EdgeMode = lineFitter.sUseWhichEdges;
            BiasFilter = lineFitter.sBiasFilter;
            MaxEdgePoints = lineFitter.sMaxEdgePoints;
            MaxIterations = lineFitter.sMaxIterations;
            SigmaFilter = (float)lineFitter.dSigmaFilter;
            EdgeThreshold = lineFitter.sThresh;
            MinFilterDistance = (float)lineFitter.dMinFilterDist;
            MinPercentEdges = lineFitter.iMinPercentEdges;
            AllowedAngularRange = (float)lineFitter.dAllowedAngularRange;
            
            InspectType = LFInspectType.NONE;
            InspectLabel = InspectLabelType.NONE;
            // Initialize Web Form
            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
        }

        /// <summary>
        /// This method initializes the LineFitter results settable properties
        /// </summary>
        protected override void InitializeToolResultsDisplay()
        {
            // A bit mask selecting RMS, edges found and edges used for display. Each ResultIndex
            // maps to one bit.
            ToolDisplayResults = VisionToolUtils.ToBitValue(ResultIndex.sRMS) | VisionToolUtils.ToBitValue(ResultIndex.iNumEdgesFound) | VisionToolUtils.ToBitValue(ResultIndex.iNumEdgesUsed);
        }

        /// <summary>
        /// This method releases all used resources when the object is
        /// no longer being used.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources;
        /// false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The null check covers a tool disposed before InitializeHandles created the fitter.
            lineFitter?.Dispose();
        }
        #endregion

        #region ICloneable Members
        /// <summary>
        /// This method creates a clone of this tool object and returns it as a generic
        /// IVisionTool.
        /// </summary>
        /// <returns>IVisionTool containing the clone of this object.</returns>
        public IVisionTool Clone()
        {

            // The clone gets its own low-level fitter bound to the same camera. InitTool runs
            // before the properties are copied, so the fitter starts from the clone's defaults.
            // The copied values reach it at the next Doit, through SetToolProperties.
            LineFitter lframe = new LineFitter();
            lframe.InitializeHandles(VisionSystem, LogService, CameraNumber);
            lframe.InitTool();  // Initialize the Line Fitting handles and parameters
            lframe.Name = this.Name;
            lframe.Angle = this.Angle;
            lframe.BiasFilter = this.BiasFilter;
            lframe.CameraNumber = this.CameraNumber;
            lframe.EdgeMode = this.EdgeMode;
            lframe.EdgeThreshold = this.EdgeThreshold;
            lframe.Height = this.Height;
            lframe.InspectLabel = this.InspectLabel;
            lframe.InspectType = this.InspectType;
            lframe.InspectMax = this.InspectMax;
            lframe.InspectMin = this.InspectMin;
            lframe.MaxEdgePoints = this.MaxEdgePoints;
            lframe.MaxIterations = this.MaxIterations;
            lframe.MinFilterDistance = this.MinFilterDistance;
            lframe.OffsetAngle = this.OffsetAngle;
            lframe.OffsetX = this.OffsetX;
            lframe.OffsetY = this.OffsetY;
            // The relative tool is shared by reference, not duplicated.
            lframe.oVt[0] = this.oVt[0];
            lframe.RelativeToolName = this.RelativeToolName;
            lframe.ShowResults = this.ShowResults;
            lframe.SigmaFilter = this.SigmaFilter;
            lframe.ToolShape = this.ToolShape;
            lframe.Width = this.Width;
            lframe.XPos = this.XPos;
            lframe.YPos = this.YPos;
            // The clamping setters run on assignment, so the clone sees the same clamped values as
            // the source.
            lframe.AllowedAngularRange = this.AllowedAngularRange;
            lframe.MinPercentEdges = this.MinPercentEdges;
            lframe.SigmaFilter = this.SigmaFilter;
            lframe.ResultDisplayColor = this.ResultDisplayColor;
            lframe.ResultDisplayScale = this.ResultDisplayScale;
            return lframe;
        }

        #endregion

        #region Tool Specific Properties

        #region Operation
        /// <summary>This property sets the edge strength for which the tool will find edges
        /// that are within the given contrast value.</summary>
        [Description("Edge Strength")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public int EdgeThreshold
        {
            get
            {
                return iOpr[(int)iOperate.oEdgeThresh];
            }
            set
            {
                iOpr[(int)iOperate.oEdgeThresh] = value;
            }
        }

        /// <summary>This property sets the mode in which the tool will attempt to find edges.DARK (a dark region
        /// transitioning to a light region), DARK_TO_LIGHT_TRANS (a dark region running into a
        /// light region), LIGHT_TRANS (a light region with imbedded dark gaps), CENTERED_TRANS
        /// (a light region with a dark area imbedded in the center) and DARK_CENTERED_TRANS (a dark region with a light
        /// area embedded in the center).</summary>
        [Description("Tool operating mode")]
        [Category("3. Operation")]
        [DefaultValue(ObmeRel.LineFitter.UseWhichEdges.DARK)]
        public ObmeRel.LineFitter.UseWhichEdges EdgeMode
        {
            get
            {
                return (ObmeRel.LineFitter.UseWhichEdges)iOpr[(int)iOperate.oWhichEdge];
            }
            set
            {
                iOpr[(int)iOperate.oWhichEdge] = (int)value;
            }
        }

        /// <summary>
        /// The name of the relative tool to use as a starting point to the search.  This tool can be any other
        /// vision tool except a shape fitter tool and the BarCode.
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                // The name is looked up from the stored tool. With no parent, GetRelativeToolName
                // receives null.
                return GetRelativeToolName(oVt[(int)oVisionTools.oRelTool]);
            }
            set
            {
                // The link is cleared first, so a name that matches no tool leaves this tool with
                // no parent.
                oVt[(int)oVisionTools.oRelTool] = null;
                IVisionTool tool = GetRelativeTool(value);
                if (tool != null)
                {
                    // Position and angle are captured before the parent is assigned and written
                    // back afterwards. The values stay as they were across the change.
                    double x = XPos;
                    double y = YPos;
                    double angle = Angle;
                    oVt[(int)oVisionTools.oRelTool] = tool;
                    XPos = (float)x;
                    YPos = (float)y;
                    Angle = (float)angle;
                }
            }
        }
        #endregion

        #region Advanced Operation

        /// <summary>This value defines the maximum number of points the tool will use or calculate
        /// during its search for the edge of the filter.</summary>
        [Description("Tool Max edge points")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(1000)]
        public int MaxEdgePoints
        {
            get
            {
                return iOpr[(int)iOperate.oMaxEdgePoints];
            }
            set
            {
                // Values below 2 are ignored, and the previous setting is kept.
                if (value >= 2)
                {
                    iOpr[(int)iOperate.oMaxEdgePoints] = value;
                }
            }
        }

        /// <summary>This value defines the maximum number of iterations the tool will perform
        /// to calculate the best matching line.  If this value is exceeded the low level call
        /// will return an error code of vsIterationsHiLimit.</summary>
        [Description("Tool Max iterations")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(5000)]
        public int MaxIterations
        {
            get
            {
                return iOpr[(int)iOperate.oMaxIterations];
            }
            set
            {
                iOpr[(int)iOperate.oMaxIterations] = value;
            }
        }

        /// <summary>This value defines the maximum distance a point can deviate
        /// from standard deviation before being omitted from the calculation.
        /// Units are in standard deviations.</summary>
        [Description("Tool Sigma filter")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(1.5)]
        public float SigmaFilter
        {
            get
            {
                return sOpr[(int)sOperate.oSigmaFilter];
            }
            set
            {
                sOpr[(int)sOperate.oSigmaFilter] = value;
                // Unlike the other settings, this setter also writes through to the fitter at
                // once. It therefore needs lineFitter to exist.
                lineFitter.dSigmaFilter = value;//fallout fix
            }
        }

        /// <summary>This parameter defines how the points are weighted in the calculation.  BIAS_NONE
        /// indicates no weighting.  BIAS_MAX_CONCENTRATION is an algorithm that uses the maximum
        /// concentration of edges that fit a certain line and ignores the rest.</summary>
        [Description("Tool Bias filter")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(ObmeRel.LineFitter.BiasFilter.BIAS_NONE)]
        public ObmeRel.LineFitter.BiasFilter BiasFilter
        {
            get
            {
                return (ObmeRel.LineFitter.BiasFilter)iOpr[(int)iOperate.oBiasFilter];
            }
            set
            {
                iOpr[(int)iOperate.oBiasFilter] = (int)value;
            }
        }

        /// <summary>This value defines the minimum distance from the line for a point to be
        /// filtered.  This value is in pixels.  It can be set to 0 to filter out only points
        /// whose centers are on the line.</summary>
        [Description("Tool Min filter distance")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(20.0)]
        public float MinFilterDistance
        {
            get
            {
                return sOpr[(int)sOperate.oMinFilterDist];
            }
            set
            {
                sOpr[(int)sOperate.oMinFilterDist] = value;
            }
        }

        /// <summary>Minimum Percent of the width that an edge must cover when using a bias in the MAX_CONCENTRATION mode.</summary>
        [Description("Minimum Percent of the width that an edge must cover when using a bias in the MAX_CONCENTRATION mode.")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(50)]
        public int MinPercentEdges
        {
            get
            {
                return iOpr[(int)iOperate.oMinPercentEdges];
            }
            set
            {
                // Anything outside 1 to 100 resets the value to 50 rather than keeping the old
                // setting.
                if((value > 0) && (value <= 100))
                {
                    iOpr[(int)iOperate.oMinPercentEdges] = value;
                }
                else
                {
                    iOpr[(int)iOperate.oMinPercentEdges] = 50;
                }
            }
        }

        /// <summary>Degrees plus and minus around the nominal angle within which a result line is expected to be found in MAX_CONCENTRATION mode.</summary>
        [Description("Degrees plus and minus around the nominal angle within which a result line is expected to be found in MAX_CONCENTRATION mode.")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(2.0)]
        public float AllowedAngularRange
        {
            get
            {
                return sOpr[(int)sOperate.oAllowedAngularRange];
            }
            set
            {
                // The range is clamped: 120 becomes 89, and 0 or -5 becomes 0.01.
                if((value > 0) && (value <= 89))
                {
                    sOpr[(int)sOperate.oAllowedAngularRange] = value;
                }
                else if(value > 89)
                {
                    sOpr[(int)sOperate.oAllowedAngularRange] = 89;
                }
                else
                {
                    sOpr[(int)sOperate.oAllowedAngularRange] = .01F;
                }
            }
        }

        #endregion

        #region Inspection Settings

        /// <summary>
        /// This value specifies the type of iInspection to perform, either discreet
        /// answers, a range of answers or no iInspection, according to the VsInspectType
        /// enuerator.
        /// </summary>
        [Description("Inspect Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(LFInspectType.NONE)]
        public LFInspectType InspectType
        {
            get
            {
                return (LFInspectType)iIns[(int)iInspect.oInsType];
            }
            set
            {
                iIns[(int)iInspect.oInsType] = (int)value;
            }
        }

        /// <summary>
        /// This value specifies the type of label to draw near the result icon if there
        /// was an iInspection result.  The value is of type InspectionLabel.
        /// </summary>
        [Description("Inspect Label Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(InspectLabelType.NONE)]
        public InspectLabelType InspectLabel
        {
            get
            {
                return (InspectLabelType)iIns[(int)iInspect.oInsLabelType];
            }
            set
            {
                iIns[(int)iInspect.oInsLabelType] = (int)value;
            }
        }

        /// <summary>This flag represents the iInspection result.  True means iInspection failed,
        /// False means iInspection passed.</summary>
        [Description("Inspect Status")]
        [Category("4. Inspection Settings")]
        [DefaultValue(false)]
        public string InspectPassed
        {
            get
            {
                // With no inspection type the status reads "N/A" whatever value the status slot
                // holds.
                if (iIns[(int)iInspect.oInsType] == (int)LFInspectType.NONE)
                {
                    return "N/A";
                }
                else
                {
                    // The status slot is 0 when the inspection passes and -1 when InspectionTest
                    // finds a value out of bounds.
                    if (iIns[(int)iInspect.oInsStt] == 0)
                    {
                        return "Pass";
                    }
                    else
                    {
                        return "Fail";
                    }
                }
            }
        }

        /// <summary>The result value used in the iInspection</summary>
        [Description("Inspect Actual Result")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0.0f)]
        public string InspectActual
        {
            get { return sIns[(int)sInspect.oInsActual].ToString(); }
        }
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Compares the selected result value against the inspection min and max values.
        /// </summary>
        /// <param name="InspectionResult">Set to -1 when the inspection fails</param>
        private void InspectionTest(ref int InspectionResult)
        {
            try
            {
                // The actual value is reset to 0 first, so with NONE it stays 0 and the status is
                // left untouched.
                sIns[(int)sInspect.oInsActual] = 0;

                switch ((LFInspectType)iIns[(int)iInspect.oInsType])
                {
                    case LFInspectType.RESULT_ANGLE:
                        float angle = (float)lineFitter.dFoundAngle;
                        sIns[(int)sInspect.oInsActual] = angle;
                        // Both limits are inclusive: with a min of 10 and a max of 20, an angle of
                        // exactly 20 passes.
                        if (angle < InspectMin || angle > InspectMax)
                        {
                            InspectionResult = -1;
                        }
                        break;
                    case LFInspectType.RESULT_NUM_EDGES_FOUND:
                        int edgesFound = lineFitter.sNumEdgesFound;
                        // Edge counts are compared as floats against the same min and max used for
                        // angle and RMS.
                        sIns[(int)sInspect.oInsActual] = edgesFound;
                        if (edgesFound < InspectMin || edgesFound > InspectMax)
                        {
                            InspectionResult = -1;
                        }
                        break;
                    case LFInspectType.RESULT_NUM_EDGES_USED:
                        int edgesUsed = lineFitter.sNumEdgesUsed;
                        sIns[(int)sInspect.oInsActual] = edgesUsed;
                        if (edgesUsed < InspectMin || edgesUsed > InspectMax)
                        {
                            InspectionResult = -1;
                        }
                        break;
                    case LFInspectType.RESULT_RMS:
                        float rms = (float)lineFitter.dRMS;
                        sIns[(int)sInspect.oInsActual] = rms;
                        if (rms < InspectMin || rms > InspectMax)
                        {
                            InspectionResult = -1;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // On an exception the error is logged and InspectionResult keeps the value it had,
                // which Doit sets to 0 (pass).
                Log(ex);
            }
        }

        /// <summary>
        /// Copies the tool properties to the low level line fitter.
        /// </summary>
        private void SetToolProperties()
        {
            // Called at the start of each Doit, so property changes made since the last run are
            // applied before fitting.
            lineFitter.sBiasFilter = BiasFilter;
            // The casts to short keep only the low 16 bits, so values above 32767 do not reach the
            // fitter unchanged.
            lineFitter.sMaxEdgePoints = (short)MaxEdgePoints;
            lineFitter.sMaxIterations = (short)MaxIterations;
            lineFitter.dSigmaFilter = SigmaFilter;
            lineFitter.dMinFilterDist = MinFilterDistance;
            lineFitter.sThresh = (short)EdgeThreshold;
            lineFitter.sUseWhichEdges = EdgeMode;
            // The percent and angular range are pushed as stored, so they are already clamped by
            // their setters.
            lineFitter.iMinPercentEdges = MinPercentEdges;
            lineFitter.dAllowedAngularRange = AllowedAngularRange;
        }

        #endregion
    }
}
