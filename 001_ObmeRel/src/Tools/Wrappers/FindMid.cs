/*
 * Finds the midpoint between two edge lines by running two line fitters over one rectangle
 * centered at a single point, one turned 90 degrees and the other 270 degrees from the tool angle,
 * then averaging their found centers and angles. Doit either fits once at XPos, YPos and Angle or,
 * when a relative tool is linked, runs that tool first and fits once per result it returns.
 * Settings live in index-addressed arrays that SetToolProperties copies into the fitters at the
 * start of each Doit. Doit caches its outcome through IsComplete until ClearLinks resets it, and
 * InitializeHandles must run before anything touches the fitters.
 */
using ObmeRel;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.Utils;
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Through IRelativeVisionTool it reports its one linked tool, and through IDisposable it
    /// releases both line fitters.
    /// </summary>
    public class FindMid : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        /// <summary>
        /// Two fitters, addressed by LineIndex.LEFT and RIGHT and in places by 0 and 1; the array
        /// created here holds nulls until InitializeHandles replaces it with working fitters.
        /// </summary>
        private ObmeRel.LineFitter[] lineFitter = new ObmeRel.LineFitter[2];
        /// <summary>
        /// Set at the end of Doit; while true, Doit returns oLastResult without fitting again.
        /// </summary>
        private bool oIsComplete;
        /// <summary>
        /// Flags of the last fit as returned by Doit; only the low 16 bits decide success, so a
        /// value with only upper bits set still produces a found result.
        /// </summary>
        private int oLastResult;
        /// <summary>
        /// Holds the list of VisionResult entries that Doit clears and refills.
        /// </summary>
        private ResultObject oResult = new ResultObject();
        /// <summary>
        /// One slot, indexed by oVisionTools.oRelTool, for the tool whose results position this
        /// one; null means the tool runs standalone at its own XPos, YPos and Angle.
        /// </summary>
        private IVisionTool[] oVt = new IVisionTool[1];

        /// <summary>
        /// inspection limits and actual inspected value
        /// </summary>
        private float[] sIns = new float[11];

        ///<summary>
        ///presents inspection status & flags
        ///</summary>
        private int[] iIns = new int[11];
        /// <summary>
        ///  parameters for tool operation
        /// sSigma, dMinFilterDist
        /// </summary>
        private float[] sOpr = new float[11];

        /// <summary>
        /// parameters for tool operation
        /// iEdgeThresh= edge threshold
        /// iMaxEdgePoints= max point to be used in line fitting
        /// iMaxIterations  =  max iteration for outlier filtering
        /// </summary>
        private int[] iOpr = new int[21];

        /// <summary>
        /// Slots in iIns: the chosen inspection type, the label type, and the status written by
        /// InspectionTest, where 0 means pass and -1 fail.
        /// </summary>
        public enum iInspect : int
        {
            oInsType = 0,
            oInsLabelType = 1,
            oInsStt = 2,
        }

        /// <summary>
        /// Slots in iOpr for fitter and result settings; slots 0 and 8 are not named, and slot 10
        /// is overwritten from VisionConstants.vsResultOnNotFound at the start of each Doit.
        /// </summary>
        public enum iOperate : int
        {
            oEdgeThresh = 1,
            oMaxEdgePoints = 2,
            oMaxIterations = 3,
            oWhichEdge = 4,
            oBiasFilter = 5,
            oShowResults = 6,
            oMaxResults = 7,
            oDisplayPoints = 9,
            oResultOnNotfound = 10,
        }

        public enum oVisionTools : int
        {
            oRelTool = 0,
        }

        /// <summary>
        /// Slots in sIns: the inclusive limits and the value measured by the last InspectionTest.
        /// </summary>
        public enum sInspect : int
        {
            oInsMin = 0,
            oInsMax = 1,
            oInsActual = 2,
        }

        public enum sOperate : int
        {
            oSigmaFilter = 0,
            oMinFilterDist = 1,
        }

        /// <summary>
        /// Positions within each result's sData array where the averaged RMS, the summed edge
        /// counts and the thickness are stored.
        /// </summary>
        public enum ResultIndex : int
        {
            sRMS = 0,
            iNumEdgesFound = 1,
            iNumEdgesUsed = 2,
            sLineThickness = 3
        }

        /// <summary>
        /// Values match the cases of InspectionTest: 1 RMS, 2 angle, 3 edges found, 4 edges used, 5
        /// line thickness; NONE skips the test and leaves the status at pass.
        /// </summary>
        public enum LFInspectType : int
        {
            NONE = 0,
            RESULT_RMS = 1,
            RESULT_ANGLE = 2,
            RESULT_NUM_EDGES_FOUND = 3,
            RESULT_NUM_EDGES_USED = 4,
            RESULT_LINE_THICKNESS = 5
        }

        /// <summary>
        /// ClearLinks sets this to false to allow a new run; while it stays true, Doit hands back
        /// the old oLastResult.
        /// </summary>
        [Browsable(false), Description("Vision tool has been executed"), Category("Status"), DefaultValue(0)]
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

        /// <summary>
        /// Copied into each fitter's dHeight, while Height goes to dWidth, so the two swap roles
        /// inside the fitters.
        /// </summary>
        [Description("Height of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Width { get; set; }

        [Description("Width of Tool"), Category("2. Region Of Interest"), DefaultValue(0)]
        public float Height { get; set; }

        /// <summary>
        /// Lower bound for the value InspectionTest measures; the comparison is inclusive, so a
        /// value equal to the bound passes.
        /// </summary>
        [Description("Inspect Min Value"), Category("4. Inspection Settings"), DefaultValue(0)]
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

        [Description("Inspect Max Value"), Category("4. Inspection Settings"), DefaultValue(0)]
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

        [Description("Show Result Graphics"), Category("5. Results Settings"), DefaultValue(0)]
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

        [Browsable(true), Description("The color to use when rendering the result markers"),
            Category("5. Results Settings"), DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true), Description("The scale for the size of the result"),
            Category("5. Results Settings"), DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        /// <summary>
        /// When any of OffsetX, OffsetY or OffsetAngle is nonzero, Doit moves the midpoint through
        /// CoordinateUtils.vsGetWorldPosition using the midpoint pose and adds OffsetAngle to its
        /// angle.
        /// </summary>
        [Description("X offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetX { get; set; }

        [Description("Y offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetY { get; set; }

        [Description("Angle offset applied to result"), Category("5. Results Settings"), DefaultValue(0)]
        public float OffsetAngle { get; set; }

        [Browsable(false), Description("Maximum number of requested results"),
            Category("5. Results Settings"), DefaultValue(0)]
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

        /// <summary>
        /// Read-only view of iOpr slot 10; Doit refills that slot from
        /// VisionConstants.vsResultOnNotFound on each run, so the value follows that constant and
        /// has no setter of its own.
        /// </summary>
        [Browsable(true), Description("Output result if not found"),
            Category("5. Results Settings"), DefaultValue(0)]
        public bool ResultOnNotFound
        {
            get
            {
                return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotfound]);
            }
        }

        /// <summary>
        /// Builds a new list on each read, holding the linked tool or nothing when no tool is
        /// linked.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList arrayList = new ArrayList();
                if (oVt[(int)oVisionTools.oRelTool] != null)
                {
                    arrayList.Add(oVt[(int)oVisionTools.oRelTool]);
                }
                return arrayList;
            }
        }

        /// <summary>
        /// Returns the cached flags when already complete; otherwise refreshes fitter settings,
        /// fits, inspects, fills Result.Results and marks the tool complete. The return value is
        /// the last fit's flags, 0 for a clean fit.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (IsComplete == true)
            {
                return oLastResult;
            }
            // Refreshes the slot read by ResultOnNotFound before any branch below uses it.
            iOpr[(int)iOperate.oResultOnNotfound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);
            PointF oldPoint;
            float newTheta;
            oldPoint = new PointF();

            // Pushes the current settings into both fitters so changes made since the last run
            // take effect.
            SetToolProperties();
            if (oVt[(int)oVisionTools.oRelTool] != null)
            {
                // A tool linked to itself returns 0 at once, before running anything, which keeps
                // Doit from calling itself without end; IsComplete stays false in this case.
                if (oVt[(int)oVisionTools.oRelTool] == this)
                {
                    return 0;
                }
                // Reset mode asks the relative tool for one result and any other mode for all of
                // them, so in reset mode this tool fits at most one position.
                if (oMode == OperationMode.VsResetMode)
                {
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                }
                else
                {
                    oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnAll, isRemote);
                }
                // With no results from the relative tool, the else branch empties the list and
                // oLastResult keeps its value from the previous run.
                if (oVt[(int)oVisionTools.oRelTool].Result.ResultCount > 0)
                {
                    Result.Results.Clear();
                    // ResultSelect is one-based, so the loop runs from 1 through ResultCount and
                    // selects each result before reading ResultSelected.
                    for (int i = 1; i <= oVt[(int)oVisionTools.oRelTool].Result.ResultCount; i++)
                    {
                        oVt[(int)oVisionTools.oRelTool].Result.ResultSelect = i;
                        // The tool angle is added to the relative result's angle, so Angle acts as
                        // an offset; relative 30 and Angle 15 give 45, and the fitters are then
                        // set to 135 and 315.
                        newTheta = (float)(oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.Theta + Angle);
                        // Only the low 16 bits of the relative result's error code are checked; a
                        // result that fails here is passed through unchanged by the else branch
                        // below.
                        if ((oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectErrorCode & 0xFFFF) == 0)
                        {
                            // The rectangle center comes from CoordinateUtils.vsGetWorldPosition
                            // applied to the relative tool and this tool's XPos and YPos.
                            oldPoint = CoordinateUtils.vsGetWorldPosition(oVt[(int)oVisionTools.oRelTool], XPos, YPos);
                            lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[0] = oldPoint.X;
                            lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[1] = oldPoint.Y;
                            lineFitter[(int)LineIndex.LEFT].tToolRect.dAngle = newTheta + 90;
                            lineFitter[(int)LineIndex.LEFT].tToolRect.dHeight = Width;
                            lineFitter[(int)LineIndex.LEFT].tToolRect.dWidth = Height;
                            lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[0] = oldPoint.X;
                            lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[1] = oldPoint.Y;
                            // The second rectangle shares the center but is turned 180 degrees
                            // from the first, so the two fitters face opposite ways from the same
                            // point.
                            lineFitter[(int)LineIndex.RIGHT].tToolRect.dAngle = newTheta + 180 + 90;
                            lineFitter[(int)LineIndex.RIGHT].tToolRect.dHeight = Width;
                            lineFitter[(int)LineIndex.RIGHT].tToolRect.dWidth = Height;
                            // Both fitters run here whatever the first one's outcome; their return
                            // values are not used, and the flags are read from iResultFlags
                            // instead.
                            lineFitter[(int)LineIndex.LEFT].FitLine();
                            lineFitter[(int)LineIndex.RIGHT].FitLine();
                            // The first fitter's flags are kept unless they are 0, in which case
                            // the second fitter's flags are used; LEFT 0 with RIGHT 5 gives 5,
                            // while LEFT 3 with RIGHT 5 gives 3.
                            oLastResult = (int)lineFitter[(int)LineIndex.LEFT].iResultFlags;
                            if (oLastResult == 0)
                            {
                                oLastResult = (int)lineFitter[(int)LineIndex.RIGHT].iResultFlags;
                            }
                            // The status is reset to 0 (pass) before each test because
                            // InspectionTest only writes -1 on failure, except for thickness.
                            iIns[(int)iInspect.oInsStt] = 0;
                            InspectionTest(ref iIns[(int)iInspect.oInsStt]);
                            // Success depends only on the low 16 bits of the combined flags, so
                            // values with only upper bits set still produce a found result.
                            if ((oLastResult & 0xFFFF) == 0)
                            {
                                VisionResult opResult = new VisionResult();
                                if ((oLastResult & 0xFFFF) != 0)
                                {
                                    opResult.Xpos = (lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[0] +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[0]) / 2;
                                    opResult.Ypos = (lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[1] +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[1]) / 2;
                                    opResult.Theta = (lineFitter[(int)LineIndex.LEFT].tToolRect.dAngle +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dAngle) / 2 + 90.0;
                                }
                                else
                                {
                                    // With any offset set, the averaged found pose is built as a
                                    // VisionResult and vsGetWorldPosition places OffsetX and
                                    // OffsetY relative to it.
                                    if (OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0)
                                    {
                                        PointF opPos = CoordinateUtils.vsGetWorldPosition(new VisionResult
                                        {
                                            Xpos = (lineFitter[0].dFoundCenter[0] + lineFitter[1].dFoundCenter[0]) / 2,
                                            Ypos = (lineFitter[0].dFoundCenter[1] + lineFitter[1].dFoundCenter[1]) / 2,
                                            Theta = (lineFitter[0].dFoundAngle + lineFitter[1].dFoundAngle) / 2 + 90.0
                                        }, OffsetX, OffsetY);
                                        opResult.Xpos = opPos.X;
                                        opResult.Ypos = opPos.Y;
                                        // The angle is the mean found angle plus OffsetAngle plus
                                        // 90; found angles 10 and 190 with an offset of 5 give
                                        // 195.
                                        opResult.Theta = (lineFitter[0].dFoundAngle + lineFitter[1].dFoundAngle) / 2 + OffsetAngle + 90.0;
                                    }
                                    else
                                    {
                                        // The midpoint is the mean of the two found centers, and
                                        // the angle is the mean of the two found angles plus 90;
                                        // found angles of 10 and 190 give 190.
                                        opResult.Xpos = (lineFitter[(int)LineIndex.LEFT].dFoundCenter[0] +
                                            lineFitter[(int)LineIndex.RIGHT].dFoundCenter[0]) / 2;
                                        opResult.Ypos = (lineFitter[(int)LineIndex.LEFT].dFoundCenter[1] +
                                            lineFitter[(int)LineIndex.RIGHT].dFoundCenter[1]) / 2;
                                        opResult.Theta = (lineFitter[(int)LineIndex.LEFT].dFoundAngle +
                                            lineFitter[(int)LineIndex.RIGHT].dFoundAngle) / 2 + 90.0;
                                    }
                                }
                                opResult.sData = new float[5];
                                // Edge counts are summed over both fitters while RMS is their
                                // mean; thickness is the distance between the two found centers.
                                opResult.sData[(int)ResultIndex.iNumEdgesFound] = (float)(lineFitter[(int)LineIndex.LEFT].sNumEdgesFound +
                                    lineFitter[(int)LineIndex.RIGHT].sNumEdgesFound);
                                opResult.sData[(int)ResultIndex.iNumEdgesUsed] = (float)(lineFitter[(int)LineIndex.LEFT].sNumEdgesUsed +
                                    lineFitter[(int)LineIndex.RIGHT].sNumEdgesUsed);
                                opResult.sData[(int)ResultIndex.sRMS] = (float)((lineFitter[(int)LineIndex.LEFT].dRMS +
                                    lineFitter[(int)LineIndex.RIGHT].dRMS) / 2);
                                opResult.sData[(int)ResultIndex.sLineThickness] = (float)ComputeLineThickness();
                                // Status and measured value come from the InspectionTest call made
                                // for this relative result.
                                opResult.InspectStatus = iIns[(int)iInspect.oInsStt];
                                opResult.InspectActual = sIns[(int)sInspect.oInsActual];
                                if (oVt[(int)oVisionTools.oRelTool] != null)
                                {
                                    // ObjectID and ObjectIndex are read from the relative tool's
                                    // Result object, not from its selected entry as in the failure
                                    // branches below.
                                    opResult.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ObjectID;
                                    opResult.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ObjectIndex;
                                }
                                // The error code follows the same rule as oLastResult: the first
                                // fitter's flags unless they are 0.
                                opResult.ObjectErrorCode = (int)lineFitter[(int)LineIndex.LEFT].iResultFlags;
                                if (lineFitter[(int)LineIndex.LEFT].iResultFlags == 0)
                                {
                                    opResult.ObjectErrorCode = (int)lineFitter[(int)LineIndex.RIGHT].iResultFlags;
                                }
                                // The recorded tool pose is the world center from
                                // vsGetWorldPosition and the combined angle, not the raw XPos and
                                // YPos.
                                opResult.vsToolX = oldPoint.X;
                                opResult.vsToolY = oldPoint.Y;
                                opResult.vsToolWidth = Width;
                                opResult.vsToolHeight = Height;
                                opResult.vsToolAngle = newTheta;
                                Result.Results.Add(opResult);
                                // In VsReturnOne mode the loop stops after the first found result;
                                // relative results that fail or fits that fail keep the loop
                                // going.
                                if (rMode == ReturnMode.VsReturnOne)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // When an inspection type is set, a failed fit still reports a
                                // result with its fit statistics, placed at the mean of the
                                // rectangle centers, so the inspection value can be shown.
                                if (iIns[(int)iInspect.oInsType] != 0)
                                {
                                    VisionResult opResult = new VisionResult();
                                    // The rectangle angles are theta+90 and theta+270, so their
                                    // mean plus 90 is theta+270; for theta 0 that gives 270.
                                    opResult.Xpos = (lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[0] +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[0]) / 2;
                                    opResult.Ypos = (lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[1] +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[1]) / 2;
                                    opResult.Theta = (lineFitter[(int)LineIndex.LEFT].tToolRect.dAngle +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dAngle) / 2 + 90.0;
                                    if (oVt[(int)oVisionTools.oRelTool] != null)
                                    {
                                        opResult.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectID;
                                        opResult.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectIndex;
                                    }
                                    opResult.sData = new float[4];
                                    opResult.iData = new int[5];
                                    opResult.sData[(int)ResultIndex.iNumEdgesFound] = lineFitter[(int)LineIndex.LEFT].sNumEdgesFound +
                                                                                      lineFitter[(int)LineIndex.RIGHT].sNumEdgesFound;
                                    opResult.sData[(int)ResultIndex.iNumEdgesUsed] = lineFitter[(int)LineIndex.LEFT].sNumEdgesUsed +
                                                                                     lineFitter[(int)LineIndex.RIGHT].sNumEdgesUsed;
                                    opResult.sData[(int)ResultIndex.sLineThickness] = (float)ComputeLineThickness();
                                    opResult.sData[(int)ResultIndex.sRMS] = (float)((lineFitter[(int)LineIndex.LEFT].dRMS +
                                        lineFitter[(int)LineIndex.RIGHT].dRMS) / 2);
                                    // The status is the integer converted from true, set in place
                                    // of the InspectionTest outcome.
                                    opResult.InspectStatus = NumberUtils.ConvertToInteger(true);
                                    opResult.InspectActual = sIns[(int)sInspect.oInsActual];
                                    opResult.ObjectErrorCode = (int)lineFitter[(int)LineIndex.LEFT].iResultFlags;
                                    // Unlike the found case, the tool pose here uses the raw XPos
                                    // and YPos rather than the world center.
                                    opResult.vsToolX = XPos;
                                    opResult.vsToolY = YPos;
                                    opResult.vsToolWidth = Width;
                                    opResult.vsToolHeight = Height;
                                    opResult.vsToolAngle = newTheta;
                                    Result.Results.Add(opResult);
                                }
                                else if (ResultOnNotFound)
                                {
                                    VisionResult opResult = new VisionResult();
                                    opResult.Xpos = (lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[0] +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[0]) / 2;
                                    opResult.Ypos = (lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[1] +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[1]) / 2;
                                    opResult.Theta = (lineFitter[(int)LineIndex.LEFT].tToolRect.dAngle +
                                        lineFitter[(int)LineIndex.RIGHT].tToolRect.dAngle) / 2 + 90.0;
                                    if (oVt[(int)oVisionTools.oRelTool] != null)
                                    {
                                        opResult.ObjectID = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectID;
                                        opResult.ObjectIndex = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected.ObjectIndex;
                                    }
                                    opResult.sData = new float[4];
                                    opResult.iData = new int[5];
                                    opResult.InspectStatus = NumberUtils.ConvertToInteger(true);
                                    opResult.InspectActual = sIns[(int)sInspect.oInsActual];
                                    opResult.ObjectErrorCode = -4024;
                                    opResult.vsToolX = XPos;
                                    opResult.vsToolY = YPos;
                                    opResult.vsToolWidth = Width;
                                    opResult.vsToolHeight = Height;
                                    opResult.vsToolAngle = newTheta;
                                    Result.Results.Add(opResult);
                                }
                            }
                        }
                        else
                        {
                            // The relative tool's selected result is added as this tool's result,
                            // so its error code reaches the caller of this tool.
                            VisionResult opResult = new VisionResult();
                            opResult = oVt[(int)oVisionTools.oRelTool].Result.ResultSelected;
                            Result.Results.Add(opResult);
                        }
                    }
                }
                else
                {
                    // An empty relative result list leaves this tool with no results for this run.
                    newTheta = 0;
                    Result.Results.Clear();
                }
            }
            else
            {
                // Standalone: the rectangle is centered at XPos, YPos and turned by Angle, with no
                // relative tool involved.
                oldPoint = new PointF(XPos, YPos);
                newTheta = Angle;
                lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[0] = oldPoint.X;
                lineFitter[(int)LineIndex.LEFT].tToolRect.dCenter[1] = oldPoint.Y;
                lineFitter[(int)LineIndex.LEFT].tToolRect.dAngle = newTheta + 90;
                lineFitter[(int)LineIndex.LEFT].tToolRect.dHeight = Width;
                lineFitter[(int)LineIndex.LEFT].tToolRect.dWidth = Height;
                lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[0] = oldPoint.X;
                lineFitter[(int)LineIndex.RIGHT].tToolRect.dCenter[1] = oldPoint.Y;
                lineFitter[(int)LineIndex.RIGHT].tToolRect.dAngle = newTheta + 180 + 90;
                lineFitter[(int)LineIndex.RIGHT].tToolRect.dHeight = Width;
                lineFitter[(int)LineIndex.RIGHT].tToolRect.dWidth = Height;
                // RIGHT is fitted only when LEFT's low 16 bits are zero. After a LEFT failure,
                // RIGHT's found values are left over from its previous fit.
                oLastResult = lineFitter[(int)LineIndex.LEFT].FitLine();
                if ((oLastResult & 0xFFFF) == 0)
                {
                    int rightResult = lineFitter[(int)LineIndex.RIGHT].FitLine();
                    // When the first fit returned only upper bits, those flags are kept unless the
                    // second fit fails in its low bits; 0x10000 with 0 gives 0x10000, 0 with
                    // 0x10000 gives 0x10000, and 0x10000 with 5 gives 5.
                    if (oLastResult == 0 || (rightResult & 0xFFFF) != 0)
                    {
                        oLastResult = rightResult;
                    }
                }
                iIns[(int)iInspect.oInsStt] = 0;
                InspectionTest(ref iIns[(int)iInspect.oInsStt]);
                // The list is cleared only after fitting and inspection, and stays empty when
                // nothing is added below.
                Result.Results.Clear();
                // A result is produced whenever the low 16 bits of oLastResult are clear,
                // including the case of upper bits alone.
                if (oLastResult == 0 || (oLastResult & 0xFFFF) == 0)
                {
                    VisionResult opResult = new VisionResult();
                    if (OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0)
                    {
                        // The averaged found pose is built first and passed with OffsetX and
                        // OffsetY to vsGetWorldPosition, and OffsetAngle is added to its angle.
                        VisionResult inputResults = new VisionResult
                        {
                            Xpos = (lineFitter[0].dFoundCenter[0] + lineFitter[1].dFoundCenter[0]) / 2,
                            Ypos = (lineFitter[0].dFoundCenter[1] + lineFitter[1].dFoundCenter[1]) / 2,
                            Theta = (lineFitter[0].dFoundAngle + lineFitter[1].dFoundAngle) / 2 + 90.0
                        };
                        PointF tempPoint = CoordinateUtils.vsGetWorldPosition(inputResults, OffsetX, OffsetY);
                        opResult.Xpos = tempPoint.X;
                        opResult.Ypos = tempPoint.Y;
                        opResult.Theta = inputResults.Theta + OffsetAngle;
                    }
                    else
                    {
                        opResult.Xpos = (lineFitter[(int)LineIndex.LEFT].dFoundCenter[0] +
                            lineFitter[(int)LineIndex.RIGHT].dFoundCenter[0]) / 2;
                        opResult.Ypos = (lineFitter[(int)LineIndex.LEFT].dFoundCenter[1] +
                            lineFitter[(int)LineIndex.RIGHT].dFoundCenter[1]) / 2;
                        opResult.Theta = (lineFitter[(int)LineIndex.LEFT].dFoundAngle +
                            lineFitter[(int)LineIndex.RIGHT].dFoundAngle) / 2 + 90.0;
                    }
                    opResult.sData = new float[4];
                    opResult.iData = new int[5];
                    opResult.InspectStatus = iIns[(int)iInspect.oInsStt];
                    opResult.InspectActual = sIns[(int)sInspect.oInsActual];
                    // Only the first fitter's flags are stored here, even when the returned value
                    // came from the second fitter.
                    opResult.ObjectErrorCode = (int)lineFitter[(int)LineIndex.LEFT].iResultFlags;
                    opResult.vsToolX = XPos;
                    opResult.vsToolY = YPos;
                    opResult.vsToolWidth = Width;
                    opResult.vsToolHeight = Height;
                    opResult.vsToolAngle = newTheta;
                    // The entry is added before its sData slots are filled; since sData is the
                    // array assigned above, the values written below are seen through the list
                    // entry.
                    Result.Results.Add(opResult);
                    opResult.sData[(int)ResultIndex.iNumEdgesFound] = lineFitter[0].sNumEdgesFound +
                        lineFitter[1].sNumEdgesFound;
                    opResult.sData[(int)ResultIndex.iNumEdgesUsed] = lineFitter[0].sNumEdgesUsed +
                        lineFitter[1].sNumEdgesUsed;
                    opResult.sData[(int)ResultIndex.sRMS] = (float)((lineFitter[0].dRMS +
                        lineFitter[1].dRMS) / 2);
                    opResult.sData[(int)ResultIndex.sLineThickness] = (float)ComputeLineThickness();
                }
                else if (ResultOnNotFound)
                {
                    // The placeholder sits at the tool's own pose with the fixed error code -4024
                    // and no fit statistics.
                    VisionResult opResult = new VisionResult();
                    opResult.sData = new float[4];
                    opResult.iData = new int[5];
                    opResult.Xpos = XPos;
                    opResult.Ypos = YPos;
                    opResult.Theta = Angle;
                    opResult.InspectStatus = NumberUtils.ConvertToInteger(true);
                    opResult.ObjectErrorCode = -4024;
                    Result.Results.Add(opResult);
                }
            }
            // Marking complete makes later calls return oLastResult until ClearLinks runs.
            IsComplete = true;
            return oLastResult;
        }

        /// <summary>
        /// Clears this tool's completion flag in every mode. With a relative tool linked, reset
        /// mode clears only that tool's flag, while run mode also empties this tool's results,
        /// zeroes oLastResult and calls ClearLinks on the relative tool, so the whole chain is
        /// cleared. Other modes, or no link, leave the results in place.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            if (oVt[(int)oVisionTools.oRelTool] != null)
            {
                if (Mode == OperationMode.VsResetMode)
                {
                    oVt[(int)oVisionTools.oRelTool].IsComplete = false;
                }
                else
                {
                    if (Mode == OperationMode.VsRunMode)
                    {
                        Result.Results.Clear();
                        oLastResult = 0;
                        oVt[(int)oVisionTools.oRelTool].ClearLinks(Mode);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Detaches the relative tool only when it is the given instance, compared by reference;
        /// returns 0 either way.
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == oVt[(int)oVisionTools.oRelTool])
            {
                oVt[(int)oVisionTools.oRelTool] = null;
            }
            return 0;
        }

        /// <summary>
        /// Binds both fitters to the camera image and must run before Doit, the SigmaFilter setter
        /// or InitToolProperties, all of which dereference the fitters. The results list is made
        /// new as well.
        /// </summary>
        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem,
            Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new ArrayList();
            CamImage pImage = CameraImage.ImageHandle;
            // Fresh fitters replace the nulls left by the field initializer.
            lineFitter = new ObmeRel.LineFitter[2];
            for (int i = 0; i < lineFitter.Length; i++)
            {
                lineFitter[i] = new ObmeRel.LineFitter(pImage.oCamImage);
                lineFitter[i].tToolRect.dCenter[0] = XPos;
                lineFitter[i].tToolRect.dCenter[1] = YPos;
                // Width and height are swapped into the fitter as in Doit; the angle is seeded
                // without the 90-degree turn, which Doit applies before each fit.
                lineFitter[i].tToolRect.dWidth = Height;
                lineFitter[i].tToolRect.dHeight = Width;
                lineFitter[i].tToolRect.dAngle = Angle;
                lineFitter[i].sBiasFilter = (ObmeRel.LineFitter.BiasFilter)iOpr[(int)iOperate.oBiasFilter];
                lineFitter[i].sMaxEdgePoints = (short)iOpr[(int)iOperate.oMaxEdgePoints];
                lineFitter[i].sMaxIterations = (short)iOpr[(int)iOperate.oMaxIterations];
                lineFitter[i].dSigmaFilter = sOpr[(int)sOperate.oSigmaFilter];
                lineFitter[i].dMinFilterDist = sOpr[(int)sOperate.oMinFilterDist];
                lineFitter[i].sThresh = (short)iOpr[(int)iOperate.oEdgeThresh];
                lineFitter[i].sUseWhichEdges = (ObmeRel.LineFitter.UseWhichEdges)iOpr[(int)iOperate.oWhichEdge];
                lineFitter[i].eDisplayMode = (DisplayMode)iOpr[(int)iOperate.oDisplayPoints];
            }
        }

        /// <summary>
        /// Does no work and returns 0; setup happens in InitializeHandles.
        /// </summary>
        public int InitTool()
        {
            return 0;
        }

        /// <summary>
        /// Applies default settings. EdgeMode and BiasFilter are read back from the first fitter's
        /// own values, so the fitters must exist, and InitializeRectangularRoi runs last.
        /// </summary>
        public void InitToolProperties()
        {
            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
            EdgeThreshold = 30;
            MaxEdgePoints = 200;
            MaxIterations = 5;
            MinFilterDistance = 1;
            // The SigmaFilter setter also writes into both fitters.
            SigmaFilter = 1.5F;
            iOpr[(int)iOperate.oShowResults] = (int)VsResultType.TRIANGLE_OUTLINED_GOLD;
            lineFitter[0].eDisplayMode = DisplayMode.SHOW_SOME_POINTS;
            lineFitter[1].eDisplayMode = DisplayMode.SHOW_SOME_POINTS;
            EdgeMode = lineFitter[0].sUseWhichEdges;
            BiasFilter = lineFitter[0].sBiasFilter;
            InspectType = LFInspectType.NONE;
            InspectLabel = InspectLabelType.NONE;
            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
        }

        /// <summary>
        /// Selects all four ResultIndex entries for display by adding their bit values into
        /// ToolDisplayResults.
        /// </summary>
        protected override void InitializeToolResultsDisplay()
        {
            ToolDisplayResults = VisionToolUtils.ToBitValue(ResultIndex.sRMS) +
                                  VisionToolUtils.ToBitValue(ResultIndex.iNumEdgesFound) +
                                  VisionToolUtils.ToBitValue(ResultIndex.iNumEdgesUsed) +
                                  VisionToolUtils.ToBitValue(ResultIndex.sLineThickness);
        }

        #region Wrapper functions

        /// <summary>
        /// Null-conditional calls let disposal proceed when InitializeHandles never ran and the
        /// slots still hold null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lineFitter[(int)LineIndex.LEFT]?.Dispose();
            lineFitter[(int)LineIndex.RIGHT]?.Dispose();
        }

        /// <summary>
        /// Creates a copy with its own fitters. InitializeHandles runs first because setters such
        /// as SigmaFilter write into the fitters. RelativeToolName links the copy to whatever tool
        /// that name resolves to through GetRelativeTool; results and IsComplete are not copied.
        /// </summary>
        public IVisionTool Clone()
        {
            FindMid hwFindMid = new FindMid();
            hwFindMid.InitializeHandles(VisionSystem, LogService, CameraNumber);
            hwFindMid.InitTool();
            hwFindMid.MaxResults = MaxResults;
            hwFindMid.Name = Name;
            hwFindMid.Angle = Angle;
            hwFindMid.BiasFilter = BiasFilter;
            hwFindMid.CameraNumber = CameraNumber;
            hwFindMid.EdgeMode = EdgeMode;
            hwFindMid.EdgeThreshold = EdgeThreshold;
            hwFindMid.Height = Height;
            hwFindMid.InspectLabel = InspectLabel;
            hwFindMid.InspectType = InspectType;
            hwFindMid.InspectMax = InspectMax;
            hwFindMid.InspectMin = InspectMin;
            hwFindMid.MaxEdgePoints = MaxEdgePoints;
            hwFindMid.MaxIterations = MaxIterations;
            hwFindMid.MinFilterDistance = MinFilterDistance;
            hwFindMid.OffsetAngle = OffsetAngle;
            hwFindMid.OffsetX = OffsetX;
            hwFindMid.OffsetY = OffsetY;
            hwFindMid.RelativeToolName = RelativeToolName;
            hwFindMid.ShowResults = ShowResults;
            hwFindMid.SigmaFilter = SigmaFilter;
            hwFindMid.ToolShape = ToolShape;
            hwFindMid.Width = Width;
            hwFindMid.XPos = XPos;
            hwFindMid.YPos = YPos;
            hwFindMid.ResultDisplayColor = ResultDisplayColor;
            hwFindMid.ResultDisplayScale = ResultDisplayScale;
            return hwFindMid;
        }

        /// <summary>
        /// Cast to short in SetToolProperties, so values outside the short range wrap; 70000
        /// becomes 4464.
        /// </summary>
        [Description("Edge Strength"), Category("3. Operation"), DefaultValue(0)]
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

        [Description("Tool operating mode"), Category("3. Operation"), DefaultValue(0)]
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
        /// Setting a name first drops any link, so a name that does not resolve leaves the tool
        /// standalone.
        /// </summary>
        [Category("3. Operation"), DefaultValue(""), Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(oVt[(int)oVisionTools.oRelTool]);
            }

            set
            {
                oVt[(int)oVisionTools.oRelTool] = null;
                IVisionTool rtn = GetRelativeTool(value);
                if (rtn != null)
                {
                    double savedX = XPos;
                    double savedY = YPos;
                    double savedAngle = Angle;
                    // XPos, YPos and Angle are written back after linking; once linked, Doit uses
                    // them as offsets through the relative tool's result.
                    oVt[(int)oVisionTools.oRelTool] = rtn;
                    XPos = (float)savedX;
                    YPos = (float)savedY;
                    Angle = (float)savedAngle;
                }
            }
        }

        [Description("Tool Max edge points"), Category("3A. Advanced Operation"), DefaultValue(0)]
        public int MaxEdgePoints
        {
            get
            {
                return iOpr[(int)iOperate.oMaxEdgePoints];
            }

            set
            {
                // Values below 2 are ignored and the old value is kept; two points are the least
                // that define a line.
                if (value >= 2)
                {
                    iOpr[(int)iOperate.oMaxEdgePoints] = value;
                }
            }
        }

        [Description("Tool Max iterations"), Category("3A. Advanced Operation"), DefaultValue(0)]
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

        /// <summary>
        /// Unlike the other settings, the setter also writes straight into both fitters, so it
        /// throws if they have not been created yet.
        /// </summary>
        [Description("Tool Sigma filter"), Category("3A. Advanced Operation"), DefaultValue(0)]
        public float SigmaFilter
        {
            get
            {
                return sOpr[(int)sOperate.oSigmaFilter];
            }

            set
            {
                sOpr[(int)sOperate.oSigmaFilter] = value;
                lineFitter[0].dSigmaFilter = value;
                lineFitter[1].dSigmaFilter = value;
            }
        }

        [Description("Tool Min filter distance"), Category("3A. Advanced Operation"), DefaultValue(0)]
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

        [Description("Tool Bias filter"), Category("3A. Advanced Operation"), DefaultValue(0)]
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

        [Description("Inspect Type"), Category("4. Inspection Settings"), DefaultValue(0)]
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

        [Description("Inspect Label Type"), Category("4. Inspection Settings"), DefaultValue(0)]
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

        /// <summary>
        /// Reports N/A when no inspection type is set, otherwise Pass for status 0 and Fail for
        /// anything else.
        /// </summary>
        [Description("Inspect Status"), Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                if (iIns[(int)iInspect.oInsType] == 0)
                {
                    return "N/A";
                }
                else
                {
                    if (iIns[(int)iInspect.oInsStt] == 0)
                    {
                        return "Pass";
                    }

                    return "Fail";
                }
            }
        }

        /// <summary>
        /// Value measured by the last InspectionTest, 0 when no inspection type applied.
        /// </summary>
        [Description("Inspect Actual Result"), Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectActual
        {
            get
            {
                return sIns[(int)sInspect.oInsActual].ToString();
            }
        }



        #endregion Wrapper functions

        /// <summary>
        /// Sets only display and shape defaults; the fitters are created later in
        /// InitializeHandles.
        /// </summary>
        public FindMid()
        {
            ImageBufferAccessType = ImageBufferType.Vis4;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.LINE;
            ResultDisplayScale = 1;
        }

        /// <summary>
        /// Measures the value chosen by InspectType into sIns and compares it with InspectMin and
        /// InspectMax, both bounds inclusive. Types outside 1 to 5 leave the measured value at 0
        /// and the status untouched; exceptions are logged and leave the status as set so far.
        /// </summary>
        private void InspectionTest(ref int InspectionResult)
        {
            try
            {
                sIns[(int)sInspect.oInsActual] = 0;
                int insType = iIns[(int)iInspect.oInsType];
                switch (insType)
                {
                    case 2:
                        {
                            // Mean of the two found angles, without the 90-degree turn Doit adds
                            // to its reported angle.
                            float temp = (float)((lineFitter[0].dFoundAngle + lineFitter[1].dFoundAngle) / 2);

                            sIns[(int)sInspect.oInsActual] = temp;
                            if (temp < InspectMin || temp > InspectMax)
                                InspectionResult = -1;
                            break;
                        }

                    case 3:
                        {
                            // Edge counts are summed over both fitters; with limits 10 and 40, 12
                            // plus 20 found edges give 32 and pass.
                            int result = lineFitter[0].sNumEdgesFound + lineFitter[1].sNumEdgesFound;
                            sIns[(int)sInspect.oInsActual] = result;
                            if (result < InspectMin || result > InspectMax)
                                InspectionResult = -1;
                            break;
                        }

                    case 4:
                        {
                            int result = lineFitter[0].sNumEdgesUsed + lineFitter[1].sNumEdgesUsed;
                            sIns[(int)sInspect.oInsActual] = result;
                            if (result < InspectMin || result > InspectMax)
                                InspectionResult = -1;
                            break;
                        }

                    case 1:
                        {
                            float result = (float)((lineFitter[0].dRMS + lineFitter[1].dRMS) / 2);
                            sIns[(int)sInspect.oInsActual] = result;
                            if (result < InspectMin || result > InspectMax)
                                InspectionResult = -1;
                            break;
                        }
                    case 5:
                        {
                            // A negative thickness, the error value from ComputeLineThickness,
                            // fails and is stored as 0.
                            double res = ComputeLineThickness();
                            sIns[(int)sInspect.oInsActual] = (float)res;
                            if (res < InspectMin || res > InspectMax)
                                InspectionResult = -1;
                            else
                                InspectionResult = 0;
                            if (res < 0)
                            {
                                InspectionResult = -1;
                                res = 0;
                            }
                            sIns[(int)sInspect.oInsActual] = (float)res;
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        /// <summary>
        /// Returns the distance between the two fitters' found centers, or -1 after a logged
        /// exception; centers at (10, 20) and (13, 24) give sqrt(9 + 16) = 5.
        /// </summary>
        private double ComputeLineThickness()
        {
            double dLength;
            try
            {
                double dX1 = lineFitter[(int)LineIndex.LEFT].dFoundCenter[0];
                double dY1 = lineFitter[(int)LineIndex.LEFT].dFoundCenter[1];
                double dX2 = lineFitter[(int)LineIndex.RIGHT].dFoundCenter[0];
                double dY2 = lineFitter[(int)LineIndex.RIGHT].dFoundCenter[1];
                dLength = Math.Sqrt((dX2 - dX1) * (dX2 - dX1) + (dY2 - dY1) * (dY2 - dY1));
            }
            catch (Exception exp)
            {
                Log(exp);
                dLength = -1;
            }
            return dLength;
        }

        /// <summary>
        /// Copies the stored settings into both fitters before each fit; the display mode is not
        /// refreshed here and stays as set in InitializeHandles or InitToolProperties.
        /// </summary>
        private void SetToolProperties()
        {
            for (int i = 0; i <= 1; i++)
            {
                lineFitter[i].sBiasFilter = BiasFilter;
                lineFitter[i].sMaxEdgePoints = (short)MaxEdgePoints;
                lineFitter[i].sMaxIterations = (short)MaxIterations;
                lineFitter[i].dSigmaFilter = SigmaFilter;
                lineFitter[i].dMinFilterDist = MinFilterDistance;
                lineFitter[i].sThresh = (short)EdgeThreshold;
                lineFitter[i].sUseWhichEdges = EdgeMode;
            }
        }
    }
}
