/*
 * Wraps an underlying arc fitter as a vision tool that finds a circle or arc near a nominal
 * position and reports its center, radius and fit statistics. Settings live in fixed-size arrays
 * that the properties index through enums. InitializeHandles must run first, since it creates the
 * fitter from the camera image; InitTool and InitToolProperties then seed fitter and arrays. Doit
 * copies settings to the fitter, fits once at the tool position or once per result of a linked
 * relative tool, runs InspectionTest and appends VisionResult entries to Result.Results, and
 * IsComplete caches the outcome until ClearLinks clears it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;

using Ralvenia.Common.Core.Util;
using ObmeRel.System;
using ObmeRel.Utils;

using ObmeRel;

using DisplayMode = ObmeRel.DisplayMode;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Defines the ArcFitter Vision Tool
    /// </summary>
    /// This tool is the wrapper for ObmeRel ArcFitter object
    public partial class ArcFitter : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        /// <summary>
        /// Cast to the ObmeRel.ArcFitter.DesiredAlg enum and assigned to the fitter on every
        /// run by SetToolProperties.
        /// </summary>
        private const int DesiredAlgorithm = 3;

        /// <summary>
        /// Created in InitializeHandles from the camera image and null before that, so every member
        /// that touches it needs InitializeHandles to have run.
        /// </summary>
        private ObmeRel.ArcFitter arcFitter;
        /// <summary>
        /// Set by Doit at the end of a run; while true, Doit returns oLastResult without fitting
        /// again.
        /// </summary>
        private bool oIsComplete;
        /// <summary>
        /// Last status returned by Doit; a value whose low 16 bits are zero counts as a successful
        /// fit.
        /// </summary>
        private int oLastResult;
        private ResultObject oResult = new ResultObject();
        /// <summary>
        /// One slot, indexed by oVisionTools.oRelTool, for the tool this one is positioned relative
        /// to; null means the tool fits at its own XPos and YPos.
        /// </summary>
        private IVisionTool[] oVt = new IVisionTool[(int) oVisionTools.oRelTool + 1];

        /// <summary>
        /// Geometry and output offsets indexed by eAsize; Radius, Width and Height keep the width
        /// and height slots equal.
        /// </summary>
        private float[] sSize = new float[16];

        public enum eAsize
        {
            oWidth = 2,
            oHeight = 3,
            oXoffset = 8,
            oYoffset = 9,
            oAngleOffset = 10
        };

        private float[] sIns = new float[11];
        private int[] iIns = new int[11];

        /// <summary>
        /// Slots of VisionResult.sData filled after a fit, also turned into display bits by
        /// InitializeToolResultsDisplay.
        /// </summary>
        public enum ResultIndex
        {
            sRMS,
            iNumEdgesFound,
            iNumEdgesUsed,
            sRadiusFound
        }

        private float[] sOpr = new float[11];
        /// <summary>
        /// 21 slots cover the iOperate indices 1 through 12; InitTool resizes the array to this
        /// length again.
        /// </summary>
        private int[] iOpr = new int[21];

        /// <summary>
        /// Defines an instance of a <see cref="ArcFitter"/> object.
        /// </summary>
        public ArcFitter()
            : base()
        {
            // Sets the base-class defaults for image access, region shape and result kind; the
            // fitter itself is not created until InitializeHandles.
            ImageBufferAccessType = Camera.ImageBufferType.Vis4;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.ARC;
            this.ResultDisplayScale = 1.0;
        }

        /// <summary>
        /// Provides a value indicating if the tool has been executed
        /// </summary>
        [Browsable(false)]
        [Description("Vision tool has been executed")]
        [Category("Status")]
        [DefaultValue(0)]
        public bool IsComplete
        {
            get { return oIsComplete; }
            set { oIsComplete = value; }
        }

        /// <summary>
        /// Result Object parameters returned to caller (ie. PLC).
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }

        /// <summary>
        /// Radius of the tool.
        /// </summary>
        [Browsable(true)]
        [Description("Radius of Tool")]
        [Category("2. Region Of Interest"), DefaultValue(0)]
        public float Radius
        {
            // Radius is half the stored width; for example a width of 50 reads as 25.
            get { return (float)(sSize[(int)eAsize.oWidth] / 2d); }
            set
            {
                // Both dimensions are set to the diameter, keeping the region square: Radius 25
                // stores width and height 50.
                sSize[(int) eAsize.oWidth] = value * 2;
                sSize[(int) eAsize.oHeight] = value * 2;
            }
        }

        /// <summary>
        /// Width of the tool.
        /// </summary>
        [Browsable(false)]
        [Description("Width of Tool")]
        [Category("2. Region Of Interest"), DefaultValue(0)]
        public float Width
        {
            get { return sSize[(int) eAsize.oWidth]; }
            set
            {
                // Width and Height each write both slots, so the region stays square and the last
                // one set wins.
                sSize[(int) eAsize.oWidth] = value;
                sSize[(int) eAsize.oHeight] = value;
            }
        }

        /// <summary>
        /// Height of the tool.
        /// </summary>
        [Browsable(false)]
        [Description("Height of Tool")]
        [Category("2. Region Of Interest"), DefaultValue(0)]
        public float Height
        {
            get { return sSize[(int) eAsize.oHeight]; }
            set
            {
                sSize[(int) eAsize.oHeight] = value;
                sSize[(int) eAsize.oWidth] = value;
            }
        }

        /// <summary>
        /// Minimum Inspect value.
        /// </summary>
        [Description("Inspect Min Value")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMin
        {
            get { return sIns[(int) sInspect.oInsMin]; }
            set { sIns[(int) sInspect.oInsMin] = value; }
        }

        /// <summary>
        /// Maximum Inspect value.
        /// </summary>
        [Description("Inspect Max Value")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMax
        {
            get { return sIns[(int) sInspect.oInsMax]; }
            set { sIns[(int) sInspect.oInsMax] = value; }
        }

        /// <summary>
        /// ShowResults.
        /// </summary>
        [Description("Show Result Graphics")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public VsResultType ShowResults
        {
            get { return (VsResultType) iOpr[(int) iOperate.oShowResults]; }
            set { iOpr[(int) iOperate.oShowResults] = (int) value; }
        }

        /// <summary>
        /// The color to use when rendering the result markers.
        /// </summary>
        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        /// <summary>
        /// The scale factor to use when rendering the result markers.
        /// </summary>
        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        /// <summary>
        /// Output X Offset.
        /// </summary>
        [Description("X offset applied to result")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetX
        {
            get { return sSize[(int) eAsize.oXoffset]; }
            set { sSize[(int) eAsize.oXoffset] = value; }
        }

        /// <summary>
        /// Output Y Offset.
        /// </summary>
        [Description("Y offset applied to result")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetY
        {
            get { return sSize[(int) eAsize.oYoffset]; }
            set { sSize[(int) eAsize.oYoffset] = value; }
        }

        /// <summary>
        /// Output Angle Offset.
        /// </summary>
        [Description("Angle offset applied to result")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetAngle
        {
            get { return sSize[(int) eAsize.oAngleOffset]; }
            set { sSize[(int) eAsize.oAngleOffset] = value; }
        }

        /// <summary>
        /// MaxResults defines how many results should be outputted.
        /// </summary>
        [Browsable(false)]
        [Description("Maximum number of requested results")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public int MaxResults
        {
            get { return iOpr[(int) iOperate.oMaxResults]; }
            set { iOpr[(int) iOperate.oMaxResults] = value; }
        }

        /// <summary>
        /// Output data when object not found.
        /// </summary>
        [Browsable(true)]
        [Description("Output result if not found")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public bool ResultOnNotFound
        {
            // Read-only here: Doit overwrites the slot from VisionConstants.vsResultOnNotFound at
            // the start of each uncached run, so any earlier value is replaced.
            get { return NumberUtils.ConvertToBoolean(iOpr[(int) iOperate.oResultOnNotFound]); }
        }

        #region "Public Method Routines"

        /// <summary>
        /// The entry function to EXECUTE a custom vision tool.
        /// </summary>
        /// <param name="oMode">
        /// A vsEnum value: Configuration mode used if VS_CONFIG_MODE
        /// otherwise detection mode.</param>
        /// <param name="rMode">
        /// A vsEnum value: vsReturnFirst if only the best match result is required otherwise vsReturnAll</param>
        /// <param name="isRemote">
        /// A boolean value defining if method is called from standard (false) or remote (true).</param>
        /// <returns>Tool.Wrapper pass if no error and fail if error </returns>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // A completed run is not repeated; IsComplete must be cleared, directly or through
            // ClearLinks, to force a new fit.
            if (IsComplete)
                return oLastResult;

            iOpr[(int) iOperate.oResultOnNotFound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);
            
            PointF pFind = new PointF();
            float fTheta;

            // Settings are copied to the fitter on every uncached run, so property changes since
            // the last Doit take effect here; the relative branch below then replaces the nominal
            // center and search angles.
            SetToolProperties();
            
            if (oVt[(int)oVisionTools.oRelTool] != null)
            {
                // A tool linked to itself returns 0 at once; calling its own Doit here would
                // recurse without end because IsComplete is not yet set.
                if (oVt[(int)oVisionTools.oRelTool] == (IVisionTool)this)
                    return 0;

                // In edit mode only the relative tool's first result is requested; in other modes
                // all of its results are, and one arc is fitted per result.
                if (oMode == OperationMode.VsEditMode)
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                else
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnAll, isRemote);

                if (oVt[(int)oVisionTools.oRelTool].Result.ResultCount > 0)
                {
                    Result.Results.Clear();
                    // Results are selected with a 1-based index running from 1 to ResultCount.
                    for (int i = 1; i <= oVt[(int)oVisionTools.oRelTool].Result.ResultCount; i++)
                    {
                        oVt[(int)oVisionTools.oRelTool].Result.ResultSelect = i;
                        // The search is oriented by the relative result's angle plus this tool's
                        // Angle; for example a result angle of 10 with Angle 5 gives 15.
                        fTheta = (float)(oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.Theta + Angle);

                        // Only relative results whose error code has zero low 16 bits are fitted;
                        // the others are handed on unchanged by the else branch.
                        if ((oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectErrorCode & 0xFFFF) == 0)
                        {
                            // The tool's XPos and YPos are taken in the relative result's frame
                            // and turned into the world position used as the nominal center.
                            pFind = CoordinateUtils.vsGetWorldPosition(oVt[(int)oVisionTools.oRelTool], XPos, YPos);

                            arcFitter.dNominalCenter[0] = pFind.X;
                            arcFitter.dNominalCenter[1] = pFind.Y;

                           // An extent of 360 or more is sent as zero for both angles, the
                           // full-circle convention stated on MaximumAngle.
                           if (AngularSize >= 360d)
                            {
                                arcFitter.dSearchMaxAngle = 0;
                                arcFitter.dSearchMinAngle = 0;
                            }
                            else
                            {
                                // Otherwise the stored offsets are added to fTheta: with fTheta
                                // 15, min -45 and max 45, the fitter searches from -30 to 60.
                                arcFitter.dSearchMinAngle = fTheta + MinimumAngle;
                                arcFitter.dSearchMaxAngle = fTheta + MaximumAngle;
                            }
                            
                            arcFitter.FitArc();
                            // In this branch the status comes from the fitter's iResultFlags after
                            // the call, while the branch without a relative tool uses the value
                            // FitArc returns.
                            oLastResult = (int)arcFitter.iResultFlags;

                            // The status is reset to 0 before each test, so it becomes -1 only
                            // when this fit's measured value is out of range.
                            iIns[(int)iInspect.oInsStt] = 0;
                            InspectionTest(ref iIns[(int)iInspect.oInsStt]);
                            if ((oLastResult & 0xFFFF) == 0)
                            {
                                VisionResult r = new VisionResult();

                                // When any offset is set, OffsetX and OffsetY are passed to
                                // vsGetWorldPosition with the found center and fTheta as the
                                // reference, and OffsetAngle is added to the reported angle.
                                if (sSize[(int) eAsize.oXoffset] != 0 ||
                                    sSize[(int) eAsize.oYoffset] != 0 ||
                                    sSize[(int) eAsize.oAngleOffset] != 0)
                                {
                                    var foundPt = CoordinateUtils.vsGetWorldPosition(new VisionResult
                                    {
                                        Xpos = arcFitter.dFoundCenter[0],
                                        Ypos = arcFitter.dFoundCenter[1],
                                        Theta = fTheta
                                    }, (double)OffsetX, (double)OffsetY);

                                    r.Xpos = foundPt.X;
                                    r.Ypos = foundPt.Y;
                                    r.Theta = (float)(fTheta + OffsetAngle);
                                }
                                else
                                {
                                    r.Xpos = arcFitter.dFoundCenter[0];
                                    r.Ypos = arcFitter.dFoundCenter[1];
                                    r.Theta = fTheta;
                                }

                                // Five slots are allocated although ResultIndex names only the
                                // first four.
                                r.sData = new float[5]; // array 0,1,2,3,4
                                r.sData[(int)ResultIndex.iNumEdgesFound] = arcFitter.sNumEdgesFound;
                                r.sData[(int)ResultIndex.iNumEdgesUsed] = arcFitter.sNumEdgesUsed;
                                r.sData[(int)ResultIndex.sRMS] = (float)arcFitter.dRMS;
                                r.sData[(int)ResultIndex.sRadiusFound] = (float)arcFitter.dFoundRadius;
                                r.InspectStatus = iIns[(int)iInspect.oInsStt];
                                r.InspectActual = sIns[(int)sInspect.oInsActual];

                                if (oVt[(int)oVisionTools.oRelTool] != null)
                                {
                                    r.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ObjectID;
                                    r.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ObjectIndex;
                                }
                                r.ObjectErrorCode = (int)arcFitter.iResultFlags;
                                Result.Results.Add(r);

                                // With VsReturnOne the loop stops after the first successful fit;
                                // failed fits do not stop it.
                                if (rMode == ReturnMode.VsReturnOne)
                                    break;
                            }
                            else
                            {
                                // When an inspection type is selected, a failed fit still yields a
                                // result at the nominal center carrying the fit statistics and the
                                // fitter's error flags.
                                if (iIns[(int)iInspect.oInsType] != 0)
                                {
                                    VisionResult r = new VisionResult();

                                    r.Xpos = arcFitter.dNominalCenter[0];
                                    r.Ypos = arcFitter.dNominalCenter[1];
                                    r.Theta = fTheta;

                                    if (oVt[(int)oVisionTools.oRelTool] != null)
                                    {
                                        r.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectID;
                                        r.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectIndex;
                                    }
                                    r.sData = new float[5]; // array 0,1,2,3,4
                                    r.iData = new int[5]; // array 0,1,2,3,4
                                    r.sData[(int)ResultIndex.iNumEdgesFound] = arcFitter.sNumEdgesFound;
                                    r.sData[(int)ResultIndex.iNumEdgesUsed] = arcFitter.sNumEdgesUsed;
                                    r.sData[(int)ResultIndex.sRMS] = (float)arcFitter.dRMS;
                                    r.sData[(int)ResultIndex.sRadiusFound] = (float)arcFitter.dFoundRadius;
                                    r.InspectStatus = NumberUtils.ConvertToInteger(true);
                                    r.InspectActual = sIns[(int)sInspect.oInsActual];
                                    r.ObjectErrorCode = (int)arcFitter.iResultFlags;
                                    Result.Results.Add(r);
                                }
                                else if (this.ResultOnNotFound)
                                {
                                    VisionResult r = new VisionResult();

                                    r.Xpos = arcFitter.dNominalCenter[0];
                                    r.Ypos = arcFitter.dNominalCenter[1];
                                    r.Theta = fTheta;
                                    if (oVt[(int) oVisionTools.oRelTool] != null)
                                    {
                                        r.ObjectID = oVt[(int) oVisionTools.oRelTool].Result.ResultSelected.ObjectID;
                                        r.ObjectIndex =
                                            oVt[(int) oVisionTools.oRelTool].Result.ResultSelected.ObjectIndex;
                                    }

                                    r.sData = new float[5]; // array 0,1,2,3,4
                                    r.iData = new int[5]; // array 0,1,2,3,4
                                    r.sData[(int) ResultIndex.iNumEdgesFound] = arcFitter.sNumEdgesFound;
                                    r.sData[(int) ResultIndex.iNumEdgesUsed] = arcFitter.sNumEdgesUsed;
                                    r.sData[(int) ResultIndex.sRMS] = (float) arcFitter.dRMS;
                                    r.sData[(int) ResultIndex.sRadiusFound] = (float) arcFitter.dFoundRadius;
                                    r.InspectStatus = NumberUtils.ConvertToInteger(true);
                                    r.InspectActual = sIns[(int) sInspect.oInsActual];
                                    r.ObjectErrorCode = (int) VisionConstants.vsNotFound;
                                    Result.Results.Add(r);
                                }
                            }
                        }
                        else
                        {
                            // A relative result with a nonzero low-16-bit error code is added to
                            // this tool's results as is, with no fit attempted.
                            VisionResult r = new VisionResult();
                            r = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected;
                            Result.Results.Add(r);
                        }
                    }
                }
                else
                {
                    // When the relative tool found nothing the results are emptied, and
                    // oLastResult keeps its value from the earlier run.
                    fTheta = 0;
                    Result.Results.Clear();
                }
            }

            else
            {  // no relative tool assigned

                // Without a relative tool the nominal center is the tool's own position, and the
                // search angles already set by SetToolProperties from Angle are used.
                pFind = new PointF(XPos, YPos);
                fTheta = Angle;

                arcFitter.dNominalCenter[0] = pFind.X;
                arcFitter.dNominalCenter[1] = pFind.Y;
                oLastResult = arcFitter.FitArc();

                iIns[(int)iInspect.oInsStt] = 0;
                InspectionTest(ref iIns[(int)iInspect.oInsStt]);

				// Results from the previous run are dropped before this run's result is added.
				Result.Results.Clear();
                if ((oLastResult & 0xFFFF) == 0)
                {
                    VisionResult r = new VisionResult();

                    if (sSize[(int) eAsize.oXoffset] != 0 ||
                        sSize[(int) eAsize.oYoffset] != 0 ||
                        sSize[(int) eAsize.oAngleOffset] != 0)
                    {
                        var foundPt = CoordinateUtils.vsGetWorldPosition(new VisionResult
                        {
                            Xpos = arcFitter.dFoundCenter[0],
                            Ypos = arcFitter.dFoundCenter[1],
                            Theta = fTheta
                        }, (double)OffsetX, (double)OffsetY);
                        r.Xpos = foundPt.X;
                        r.Ypos = foundPt.Y;
                        r.Theta = fTheta + OffsetAngle;
                    }
                    else
                    {
                        r.Xpos = arcFitter.dFoundCenter[0];
                        r.Ypos = arcFitter.dFoundCenter[1];
                        r.Theta = fTheta;
                    }

                    // Four slots, one per ResultIndex value.
                    r.sData = new float[4]; // array 0,1,2,3
                    r.iData = new int[5]; // array 0,1,2,3,4
                    r.InspectStatus = iIns[(int)iInspect.oInsStt];
                    r.InspectActual = sIns[(int)sInspect.oInsActual];
                    r.ObjectErrorCode = (int)arcFitter.iResultFlags;
                    this.Result.Results.Add(r);

                    r.sData[(int)ResultIndex.sRMS] = (float)arcFitter.dRMS;
                    r.sData[(int)ResultIndex.iNumEdgesFound] = arcFitter.sNumEdgesFound;
                    r.sData[(int)ResultIndex.iNumEdgesUsed] = arcFitter.sNumEdgesUsed;
                    r.sData[(int)ResultIndex.sRadiusFound] = (float)arcFitter.dFoundRadius;
                }
                else
                {
                    // A failed fit yields a result only when ResultOnNotFound is set; it reports
                    // the tool's own position and angle, marked with vsNotFound.
                    if (this.ResultOnNotFound)
                    {
                        VisionResult r = new VisionResult();

                        r.Xpos = XPos;
                        r.Ypos = YPos;
                        r.Theta = Angle;
                        r.InspectStatus = NumberUtils.ConvertToInteger(true);
                        r.ObjectErrorCode = (int) VisionConstants.vsNotFound;
                        Result.Results.Add(r);
                    }
                }
            }

            // Marks the run complete so further calls return the cached status until ClearLinks or
            // a caller clears IsComplete.
            this.IsComplete = true;

            return oLastResult;
        }
        
        /// <summary>
        /// Method used to reset the tool for another cycle of operations.
        /// </summary>
        /// <param name="Mode">
        /// A vsEnum value: Configuration mode used if VS_CONFIG_MODE
        /// otherwise detection mode.
        /// </param>
        /// <returns>Tool.Wrapper pass if no error and fail if error </returns>
        public int ClearLinks(OperationMode Mode)
        {
            // This tool's completion flag is cleared in every mode; the relative tool is then
            // handled by mode.
            IsComplete = false;
            if (oVt[(int)oVisionTools.oRelTool] != null)
            {
                // In edit mode only the relative tool's completion flag is cleared, and this
                // tool's results stay until the next Doit.
                if (Mode == OperationMode.VsEditMode)
                    oVt[(int)oVisionTools.oRelTool].IsComplete = false;

                else if (Mode == OperationMode.VsRunMode)
                {
                    // Only when a relative tool is linked does run mode clear the results, reset
                    // the status to PASS and pass the reset down the chain through the linked
                    // tool's ClearLinks.
                    Result.Results.Clear();
                    oLastResult = (int)VsResultType.PASS;
                    oVt[(int)oVisionTools.oRelTool].ClearLinks(Mode);
                }
            }

            return (int)VsResultType.PASS;
        }

        /// <summary>
        /// Method used to clear the linked tool from tool's list of associated tools.
        /// </summary>
        /// <param name="vsTool">
        /// An <see cref="IVisionTool"/> object.
        /// </param>
        /// <returns>Tool.Wrapper pass if no error and fail if error </returns>
        public int ClearRelTool(IVisionTool vsTool)
        {
            // Unlinks only when the given tool is the linked one, compared by reference; PASS is
            // returned either way.
            if (vsTool == oVt[(int)oVisionTools.oRelTool])
                oVt[(int)oVisionTools.oRelTool] = null;
            return (int)VsResultType.PASS;
        }

        #endregion

        /// <summary>
        /// Gets the list of tools used as relative tools by this tool.
        /// </summary>
        /// <returns>
        /// An <see cref="ArrayList"/> containing relative tools.
        /// </returns>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                // Holds at most one entry, the linked relative tool.
                ArrayList tools = new ArrayList();
                if (oVt[(int) oVisionTools.oRelTool] != null)
                {
                    tools.Add(oVt[(int) oVisionTools.oRelTool]);
                }

                return tools;
            }
        }
        
        /// <summary>
        /// Initializes the tool and system handles.
        /// </summary>
        /// <param name="visionSystem">The vision system instance.</param>
        /// <param name="logService">The log service to be used for logging.</param>
        /// <param name="cameraNumber">The camera number (index) to use with this tool.</param>
        public override void InitializeHandles(VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            // Base initialization runs before the fitter is built from CameraImage.ImageHandle
            // below.
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            Result.Results = new ArrayList();

            CamImage camImage = CameraImage.ImageHandle;
            // Each call builds a new fitter from the current camera image, replacing any earlier
            // one.
            arcFitter = new ObmeRel.ArcFitter(camImage.oCamImage);

        }

        /// <summary>
        /// Method is called when user selects tool.
        /// </summary>
        /// Used to initialize internal data values.
        /// The tool can reinit here if necessary.
        /// <returns>Tool.Wrapper pass if no error and fail if error </returns>
        public int InitTool()
        {
            // Array.Resize keeps existing values and guarantees 21 slots: a shorter array is
            // padded with zeros and a longer one truncated.
            Array.Resize(ref iOpr, 21);

            arcFitter.dNominalCenter[0] = XPos;
            arcFitter.dNominalCenter[1] = YPos;
            // The nominal radius is half the width, the same value the Radius property returns.
            arcFitter.dNominalRadius = (float)(sSize[(int)eAsize.oWidth] /2d);
            
            if (AngularSize >= 360d)
            {
                arcFitter.dSearchMaxAngle = 0;
                arcFitter.dSearchMinAngle = 0;
            }
            else
            {
                arcFitter.dSearchMinAngle = Angle + sSize[4];
                arcFitter.dSearchMaxAngle = Angle + sSize[(int)eAsize.oHeight];
            }
            
            // The remaining settings are copied from the arrays with narrowing casts to the
            // fitter's short and enum fields.
            arcFitter.dSearchRadiusRange = sOpr[(int)sOperate.oSearchRadius];

            arcFitter.sMaxEdgePoints = (short) iOpr[(int) iOperate.oMaxEdgePoints];
            arcFitter.sMaxIterations = (short) iOpr[(int) iOperate.oMaxIterations];
            arcFitter.dMinFilterDist = sOpr[(int) sOperate.oMinFilterDist];
            arcFitter.sFindWhat = (ObmeRel.ArcFitter.FindWhat) iOpr[(int) iOperate.oFindWhat];
            arcFitter.yBrightCircle = (short) iOpr[(int) iOperate.oBrightCircle];
            arcFitter.sThresh = (short) iOpr[(int) iOperate.oEdgeThresh];
            arcFitter.sUseWhichEdges = (ObmeRel.ArcFitter.UseWhichEdges) iOpr[(int) iOperate.oUseWhichEdge];
            arcFitter.eDisplayMode = (DisplayMode) 100;

            // A fresh result list replaces any previous one.
            Result.Results = new ArrayList();

            return (int) VsResultType.PASS;
        }

        /// <summary>
        /// Initializes the tool properties.
        /// </summary>
        public void InitToolProperties()
        {
            // Needs InitializeHandles first, because the fitter's defaults are read back below.
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
            // Result graphics are enabled for the combined PASS, MATCH_ERROR and NO_SCORE flags.
            iOpr[(int) iOperate.oShowResults] = (int) VsResultType.PASS | (int) VsResultType.MATCH_ERROR | (int) VsResultType.NO_SCORE;
            arcFitter.eDisplayMode = (DisplayMode) 100; // default to abs value
            // The edge direction is set on the fitter first and then copied into the wrapper, so
            // both agree.
            arcFitter.sUseWhichEdges = (ObmeRel.ArcFitter.UseWhichEdges)(VsEdgeDetectDirectionType.POSITIVE_WITH_NEGATIVE);
			
            this.UseWhichEdge = arcFitter.sUseWhichEdges;
            // The remaining values are read back from the fitter so the wrapper starts with its
            // defaults; MaxEdgePoints keeps its old value if the fitter's is below 2, and
            // SigmaFilter also writes back into the fitter.
            this.MaxEdgePoints = arcFitter.sMaxEdgePoints;
            this.MaxIterations = arcFitter.sMaxIterations;
            this.SigmaFilter = (float)arcFitter.dSigmaFilter;
            this.EdgeThreshold = arcFitter.sThresh;
            this.MinFilterDistance = (float)arcFitter.dMinFilterDist;
            this.DarkOutside = NumberUtils.ConvertToBoolean(arcFitter.yBrightCircle);
            this.FindWhat = arcFitter.sFindWhat;
            this.SearchRadiusRange = (float)arcFitter.dSearchRadiusRange;
            // 360 stores 180 and -180, which Doit sends to the fitter as a full circle.
            this.AngularSize = 360;
            this.InspectType = AFInspectType.NONE;
            this.InspectLabel = InspectLabelType.NONE;

            VisionToolUtils.InitializeArcRoi(this, HardwareCamera);
        }

        protected override void InitializeToolResultsDisplay()
        {
            // Builds a mask with one bit per ResultIndex value, selecting all four fit statistics
            // for display.
            this.ToolDisplayResults = VisionToolUtils.ToBitValue(ResultIndex.sRMS) |
                                      VisionToolUtils.ToBitValue(ResultIndex.iNumEdgesFound) |
                                      VisionToolUtils.ToBitValue(ResultIndex.iNumEdgesUsed) |
                                      VisionToolUtils.ToBitValue(ResultIndex.sRadiusFound);
        }

        protected override void Dispose(bool disposing)
        {
            // The null-conditional call does nothing when InitializeHandles never created the
            // fitter.
            this.arcFitter?.Dispose();
        }

        /// <summary>
        /// Method is used to clone an existing object.
        /// This will create a new object from an existing one.
        /// </summary>
        /// <returns>
        /// An <see cref="IVisionTool"/> object..
        /// </returns>
        public IVisionTool Clone()
        {
            // The copy gets its own fitter through InitializeHandles and InitTool before any
            // property is set, since the SigmaFilter setter writes into it.
            ArcFitter tool = new ArcFitter();
            tool.InitializeHandles(VisionSystem, LogService, CameraNumber);

            tool.InitTool();

            tool.Angle = Angle;
            // AngularSize is copied first and MaximumAngle and MinimumAngle then overwrite its
            // symmetric split, so asymmetric angles survive: max 60 and min -20 give AngularSize
            // 80, stored as 40 and -40, then restored to 60 and -20.
            tool.AngularSize = AngularSize;
            tool.CameraNumber = CameraNumber;
            tool.DarkOutside = DarkOutside;
            tool.EdgeThreshold = EdgeThreshold;
            tool.FindWhat = FindWhat;
            tool.Height = Height;
            tool.InspectLabel = InspectLabel;
            tool.InspectMax = InspectMax;
            tool.InspectMin = InspectMin;
            tool.InspectType = InspectType;
            tool.MaxEdgePoints = MaxEdgePoints;
            tool.MaximumAngle = MaximumAngle;
            tool.MaxIterations = MaxIterations;
            tool.MaxResults = MaxResults;
            tool.MinFilterDistance = MinFilterDistance;
            tool.MinimumAngle = MinimumAngle;
            tool.Name = Name;
            tool.OffsetAngle = OffsetAngle;
            tool.OffsetX = OffsetX;
            tool.OffsetY = OffsetY;
            tool.Radius = Radius;
            // The relative tool is looked up by name and the link setter reapplies the position;
            // XPos and YPos are copied again afterwards.
            tool.RelativeToolName = RelativeToolName;
            tool.SearchRadiusRange = SearchRadiusRange;
            tool.ShowResults = ShowResults;
            tool.SigmaFilter = SigmaFilter;
            tool.ToolShape = ToolShape;
            tool.UseWhichEdge = UseWhichEdge;
            // Height, Radius and Width each set both size slots, and Width is assigned last, so
            // the copy's size equals this tool's Width.
            tool.Width = Width;
            tool.XPos = XPos;
            tool.YPos = YPos;
            tool.ResultDisplayColor = this.ResultDisplayColor;
            tool.ResultDisplayScale = this.ResultDisplayScale;

            return tool;
        }

        /// <summary>
        /// Evaluates the selected inspection against the last fit result.
        /// </summary>
        /// <param name="InspectionResult">Set to -1 when the measured value is outside the inspection limits.</param>
        private void InspectionTest(ref int InspectionResult)
        {
            try
            {
                // The measured value is reset first, so with inspection type NONE it stays 0 and
                // InspectionResult is left unchanged.
                sIns[(int)sInspect.oInsActual] = 0;
                switch ((AFInspectType)iIns[(int)iInspect.oInsType])
                {
                    case AFInspectType.RESULT_RADIUS:
                        float radius = (float)arcFitter.dFoundRadius;
                        sIns[(int)sInspect.oInsActual] = radius;
                        // Limits are inclusive: with InspectMin 10 and InspectMax 20, a radius of
                        // 20 passes, while 22.5 sets -1 and is kept as the actual value.
                        if (radius < InspectMin || radius > InspectMax)
                            InspectionResult = -1;
                        break;

                    case AFInspectType.RESULT_NUM_EDGES_FOUND:
                        int edgesFound = arcFitter.sNumEdgesFound;
                        sIns[(int)sInspect.oInsActual] = edgesFound;
                        if (edgesFound < InspectMin || edgesFound > InspectMax)
                            InspectionResult = -1;
                        break;

                    case AFInspectType.RESULT_NUM_EDGES_USED:
                        int edgesUsed = arcFitter.sNumEdgesUsed;
                        sIns[(int)sInspect.oInsActual] = edgesUsed;
                        if (edgesUsed < InspectMin || edgesUsed > InspectMax)
                            InspectionResult = -1;
                        break;

                    case AFInspectType.RESULT_RMS:
                        float rms = (float)arcFitter.dRMS;
                        sIns[(int)sInspect.oInsActual] = rms;
                        if (rms < InspectMin || rms > InspectMax)
                            InspectionResult = -1;
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and not rethrown, leaving InspectionResult as it was when
                // the exception occurred.
                Log(ex);
            }
        }

        /// <summary>
        /// Copies the tool settings to the underlying arc fitter.
        /// </summary>
        private void SetToolProperties()
        {
            // Called at the start of each uncached Doit; the short casts narrow the integer
            // settings.
            arcFitter.sMaxEdgePoints = (short)MaxEdgePoints;
            arcFitter.sMaxIterations = (short)MaxIterations;
            arcFitter.sThresh = (short)EdgeThreshold;
            arcFitter.sUseWhichEdges = UseWhichEdge;
            arcFitter.lDesiredAlg = (ObmeRel.ArcFitter.DesiredAlg)DesiredAlgorithm;
            arcFitter.sFindWhat = FindWhat;
            arcFitter.yBrightCircle = NumberUtils.ConvertToShort(DarkOutside);
            arcFitter.dSearchRadiusRange = SearchRadiusRange;

            // An extent of 360 or more becomes zero for both angles; otherwise the offsets are
            // added to Angle, for example Angle 30 with AngularSize 90 gives a search from -15 to
            // 75.
            if (AngularSize >= 360d)
            {
                arcFitter.dSearchMaxAngle = 0;
                arcFitter.dSearchMinAngle = 0;
            }
            else
            {
                arcFitter.dSearchMinAngle = Angle + MinimumAngle;
                arcFitter.dSearchMaxAngle = Angle + MaximumAngle;
            }

            // The nominal radius follows the Radius property, half of the stored width.
            arcFitter.dNominalRadius = Radius;
        }
    }
}
