/*
 * Runs a template search inside a rectangular region of a camera image and turns each engine match
 * into a VisionResult carrying position, angle, score, scale and recognition time.
 * InitToolProperties or Load set up the templates, InitTool builds the engine from them, and Train
 * or Plan prepare the templates before Doit is allowed to search. Doit caches its outcome behind
 * IsComplete, so ClearLinks must reset that flag before a new run. With a relative tool linked,
 * one search is placed on each of that tool's results; without one, the region is searched once
 * where it stands. PropertyQuery exposes chosen settings by name, and Save and Load persist them
 * together with every template.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Globalization;
using System.Drawing;
using ObmeRel;
using ObmeRel.System;
using ObmeRel.Utils;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Collections.Generic;
using ObmeRel.Tools.Wrappers.Serialization;
using Ralvenia.Common.Core.Util;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing.Reader;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Wraps the ObmeRel.Finder engine. The template list and the parallel pvTemplates array
    /// are handed to the engine by reference and must stay in the same order. Most settings live in
    /// the packed arrays sSize, iOpr, sOpr, iIns and sIns, indexed by the enums below.
    /// </summary>
    [Serializable]
    [Browsable(false)]
    public class Finder : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool, ICustomSerialization
    {
        #region Enumerations
        /// <summary>
        /// Slots in sSize. The region takes 0 to 4, the result offsets take 8 to 10 and the
        /// training rectangle takes 11 to 15, so otAngle at 15 fits the 21-entry array. Slots 5 to
        /// 7 and 16 to 20 have no name here.
        /// </summary>
        public enum eAsize
        {
            oXpos,
            oYpos,
            oWidth,
            oHeight,
            oAngle,
            oXoffset = 8,
            oYoffset,
            oAngleOffset,
            otXpos,
            otYpos,
            otWidth,
            otHeight,
            otAngle
        }

        /// <summary>
        /// A single member with value 0, matching the one-entry oVt array.
        /// </summary>
        public enum oVisionTools
        {
            oRelTool
        }

        /// <summary>
        /// Slots in iOpr. Values start at 1 and skip 3 and 4. The highest, oMaxFinds at 11, fits
        /// the 21 entries that InitTool restores.
        /// </summary>
        public enum iOperate
        {
            oNumOfTemplates = 1,
            oTemplateIndex = 2,
            oResultMode = 5,
            oShowResults = 6,
            oMaxResults = 7,
            oPercentClip = 8,
            oResultOnNotFound = 9,
            oFinderTimeout = 10,
            oMaxFinds = 11
        }

        /// <summary>
        /// Slots in sOpr. The recognition timeout in milliseconds sits at index 1.
        /// </summary>
        public enum sOperate
        {
            none = 0,
            finderTimeout = 1
        }

        /// <summary>
        /// FinderMode stores these as an integer. Its setter treats only FIND and TRAIN specially
        /// and stores SHOW_TEMPLATE and EDIT_TEMPLATE as FIND (0).
        /// </summary>
        public enum FOperationMode
        {
            FIND = 0,
            TRAIN = 1,
            SHOW_TEMPLATE = 2,
            EDIT_TEMPLATE = 3,
        }

        public enum PVMode
        {
            BackupImage = 0,
            RestoreImage = 1,
        }

        /// <summary>
        /// Slots in iIns: the chosen inspection type, the label type, and the status of the last
        /// inspected result, which InspectPassed reads.
        /// </summary>
        public enum iInspect
        {
            oInsType = 0,
            oInsLabelType = 1,
            oInsStt = 2
        }

        /// <summary>
        /// Slots in sIns: the bounds that InspectMin and InspectMax hold, and the last value that
        /// InspectionTest measured.
        /// </summary>
        public enum sInspect
        {
            oInsMin = 0,
            oInsMax = 1,
            oInsActual = 2
        }

        /// <summary>
        /// InspectionTest switches on the stored integer, so these values match FInspectType by
        /// number: 1 is angle, 2 is score, and 3 is handled by the FInspectType.RESULT_ID case.
        /// </summary>
        public enum InspectionModes
        {
            NONE,
            RESULT_PART_ANGLE,
            RESULT_RETURN_SCORE,
            RESULT_EXECUTIOIN_TIME,
            RESULT_PART_ID,
        }

        /// <summary>
        /// Stored in iIns by InspectType. NONE (0) also decides that a not-found result carries
        /// VpResultNotFound instead of being inspected.
        /// </summary>
        public enum FInspectType
        {
            NONE,
            RESULT_ANGLE,
            RESULT_SCORE,
            RESULT_ID,
        }

        /// <summary>
        /// Positions in each result's sData array and in ResultObject.ResultsData: 0 is the score,
        /// 1 and 2 are the X and Y scale, 3 is the recognition time, and 4 is the object number.
        /// </summary>
        public enum ResultIndex
        {
            iResultScore,
            iResultScaleX,
            iResultScaleY,
            iResultRecTime,
            iResultObjectID,
        }
        #endregion // Enumerations

        #region Variables
        /// <summary>
        /// When true, Train ignores a boundary error from CheckChildBoundary and goes on to plan.
        /// </summary>
        bool advancedMode = false;
        /// <summary>
        /// Engine-side template array that is passed by ref to Find and Plan. InitTool, Train and
        /// Plan rebuild it from templates, and the add and remove methods grow or shrink it.
        /// </summary>
        private FTemplate[] pvTemplates =new FTemplate[1];
        /// <summary>
        /// The engine. It is null until InitTool or InitToolProperties runs, and Doit returns at
        /// once while it is null.
        /// </summary>
        private ObmeRel.Finder FinderField;
        /// <summary>
        /// Image handle cached from CameraImage. Train and Plan hand its oCamImage to the engine.
        /// </summary>
        private ObmeRel.CamImage obCamImage;
        /// <summary>
        /// FinderTemplate objects this tool disposes in Dispose and in Load.
        /// </summary>
        private List<FinderTemplate> templates = new List<FinderTemplate>();  // templates collection
        private ResultObject oResult = new ResultObject();// store results
        /// <summary>
        /// 21 floats indexed by eAsize, holding the region, the result offsets and the training
        /// rectangle.
        /// </summary>
        private float[] sSize = new float[21]; // real number variable for property page
        private float[] sIns = new float[11]; // real number variable for property page
        private int[] iIns = new int[11]; // numerical variable for property page
        private bool oIsComplete = false;    // is Complete
        /// <summary>
        /// Indexed by sOperate. It holds MaxRecognitionTime in milliseconds.
        /// </summary>
        private float[] sOpr = new float[11]; // real number variable for property page
        /// <summary>
        /// Indexed by iOperate. InitTool resizes it back to 21 entries.
        /// </summary>
        private int[] iOpr = new int[21]; // numerical variable for property page
        /// <summary>
        /// oVt[0] is the relative tool whose results place each search. A null entry means the
        /// region is searched at its own position.
        /// </summary>
        private IVisionTool[] oVt = new IVisionTool[1];	// array of link vision tools, only one at the moment
        /// <summary>
        /// Engine result flags of the last run. Doit returns them again while IsComplete is true,
        /// and ClearLinks in run mode resets them to 0.
        /// </summary>
        private int oLastResult = 0;
        /// <summary>
        /// Backs FinderMode as an FOperationMode integer.
        /// </summary>
        private int oOperationMode = 0;
        /// <summary>
        /// Backs OutputToConsole. When true, Doit logs the position and angle of each accepted
        /// match.
        /// </summary>
        private bool DebugConsole;
        #endregion

        /// <summary>
        /// Defaults to a rectangular region that reports frames at unit display scale. The engine
        /// and templates are created later by InitToolProperties, InitTool or Load.
        /// </summary>
        public Finder()
        {
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1d;
        }

        #region Properties

        [Browsable(false)]
        [Description("Training Required")]
        [Category("3. Operation"),
        DefaultValue(0)]
        public bool TrainingRequired
        {
            get
            {
                // True when any template still needs teaching. An empty template list gives false,
                // which also lets InitTool call Plan.
                return this.Templates.Any(t => t.IsTeachRequired);
            }
        }

        [Description("Width of Tool")]
        [Category("2. Placement / Size"), DefaultValue(0)]
        public float Width
        {
            get
            {
                return this.sSize[(int)eAsize.oWidth];
            }
            set
            {
                this.sSize[(int)eAsize.oWidth] = (float)value;
            }
        }
        [Description("Height of Tool")]
        [Category("2. Placement / Size"), DefaultValue(0)]
        public float Height
        {
            get
            {
                return this.sSize[(int)eAsize.oHeight];
            }
            set
            {
                this.sSize[(int)eAsize.oHeight] = (float)value;
            }
        }

        /// <summary>
        /// The training properties describe the training window that Train passes to the engine's
        /// Plan. They are separate from the search region held in Width, Height, XPos and YPos.
        /// </summary>
        [Browsable(false)]
        public float TrainingWidth
        {
            get
            {
                return this.sSize[(int)eAsize.otWidth];
            }
            set
            {
                this.sSize[(int)eAsize.otWidth] = (float)value;
            }
        }
        [Browsable(false)]
        public float TrainingHeight
        {
            get
            {
                return this.sSize[(int)eAsize.otHeight];
            }
            set
            {
                this.sSize[(int)eAsize.otHeight] = (float)value;
            }
        }

        [Browsable(false)]
        public float TrainingAngle
        {
            get
            {
                return this.sSize[(int)eAsize.otAngle];
            }
            set
            {
                this.sSize[(int)eAsize.otAngle] = (float)value;
            }
        }

        [Browsable(false)]
        public float TrainingXPos
        {
            get
            {
                return this.sSize[(int)eAsize.otXpos];
            }
            set
            {
                this.sSize[(int)eAsize.otXpos] = (float)value;
            }
        }

        [Browsable(false)]
        public float TrainingYPos
        {
            get
            {
                return this.sSize[(int)eAsize.otYpos];
            }
            set
            {
                this.sSize[(int)eAsize.otYpos] = (float)value;
            }
        }
        #endregion

        #region Result

        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        /// <summary>
        /// When any of the three offsets is nonzero, Doit moves each match by OffsetX and OffsetY
        /// through vsGetWorldPosition, using the match itself as the reference, and adds
        /// OffsetAngle to its angle. With all three at zero, the raw engine coordinates are kept.
        /// </summary>
        [Description("X offset applied to result")]
        [Category("5. Results Settings"), DefaultValue(0)]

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

        [Description("Y offset applied to result")]
        [Category("5. Results Settings"), DefaultValue(0)]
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
        [Description("Angle offset applied to result")]
        [Category("5. Results Settings"), DefaultValue(0)]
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

        /// <summary>
        /// Stored as an integer in iOpr. Doit asks the engine to draw a cross only when this is
        /// POINT.
        /// </summary>
        [Description("Show Result Graphics")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public VsResultType ShowResults
        {
            get
            { return (VsResultType)this.iOpr[(int)iOperate.oShowResults]; }
            set { this.iOpr[(int)iOperate.oShowResults] = (int)value; }
        }

        /// <summary>
        /// A negative value means no limit. Doit caps the engine at 500 points and stops collecting
        /// only when the list reaches a nonnegative MaxResults.
        /// </summary>
        [Description("Maximum number of requested results")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public int MaxResults
        {
            get { return this.iOpr[(int)iOperate.oMaxResults]; }
            set { this.iOpr[(int)iOperate.oMaxResults] = value; }
        }

        /// <summary>
        /// Read-only. Doit overwrites the stored flag from VisionConstants.vsResultOnNotFound at
        /// the start of every run, so that constant decides whether a not-found result is added.
        /// </summary>
        [Browsable(true)]
        [Description("Output result if not found")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public bool ResultOnNotFound
        {
            get { return this.iOpr[(int)iOperate.oResultOnNotFound].ConvertToBoolean(); }
        }


        [Browsable(false)]
        public ResultObject Result
        {
            get { return this.oResult; }
            set { this.oResult = value; }
        }

        /// <summary>
        /// Every exit of Doit sets this, and ClearLinks clears it. While it is true, Doit returns
        /// oLastResult without searching again.
        /// </summary>
        [Browsable(false)]
        [Description("Vision tool has been executed")]
        [Category("Status"), DefaultValue(0)]
        public bool IsComplete
        {
            get { return this.oIsComplete; }
            set { this.oIsComplete = value; }
        }

        /// <summary>
        /// Builds a new list holding the linked tool, or an empty list when there is no link.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList alist = new ArrayList();

                if (oVt != null && oVt[0] != null)
                { alist.Add(oVt[0]); }

                return alist;
            }
        }
        #endregion

        #region 4. Inspection Settings

        /// <summary>
        /// Bounds used by InspectionTest. A measured value above InspectMax or below InspectMin
        /// fails, and a value equal to either bound passes.
        /// </summary>
        [Description("Inspect Min Value")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMin
        {
            get { return this.sIns[(int)sInspect.oInsMin]; }
            set { this.sIns[(int)sInspect.oInsMin] = (float)value; }
        }

        [Description("Inspect Max Value")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public float InspectMax
        {
            get { return this.sIns[(int)sInspect.oInsMax]; }
            set { this.sIns[(int)sInspect.oInsMax] = (float)value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs one search, appends the matches to Result.Results and returns the engine's result
        /// flags. The while loop serves the no-link path: if Find throws there, InitTool rebuilds
        /// the engine and the loop starts over once, guarded by itry. Every exit sets IsComplete,
        /// so repeated calls return the cached oLastResult until ClearLinks. With rMode
        /// VsReturnOne, the run ends at the first accepted match whose error code is zero.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            int i, j, iFind;
            float ftheta3;

            int itry = 1;	// only allow one initilizatioin attempt

            while (true)
            {
                if (this.FinderField != null)
                {
                    if (this.IsComplete)
                    {
                        return this.oLastResult;
                    }

                    // Taken from the global constant on every run, replacing any loaded value.
                    this.iOpr[(int)iOperate.oResultOnNotFound] = ObmeRel.Utils.VisionConstants.vsResultOnNotFound.ConvertToInteger();


                    // A template still waiting for teaching blocks the search, and the else branch
                    // returns without touching Result. Any template flagged for planning is first
                    // re-planned through the Plan setter, which replaces the engine.
                    if (!this.TrainingRequired)
                    {

                        // Set Plan Operation if necessary

                        if (Templates.Where(t => t.IsPlanRequired).Any())
                            this.Plan = true;


                        if (this.ShowResults == VsResultType.POINT)
                        {
                            this.FinderField.yDisplayCross = true.ConvertToInteger();
                        }
                        else
                        {
                            this.FinderField.yDisplayCross = false.ConvertToInteger();
                        }
                        this.FinderField.iMatchesToFind = 9999;  // match all
                        // PercentageClipped is sent to the engine on every run, so a change takes
                        // effect without InitTool.
                        this.FinderField.iPercentClipped = this.PercentageClipped;

                        // Only the first template's point limit is set here. A MaxResults of -1 or
                        // 800 gives 500, and 20 gives 20.
                        if (this.MaxResults >= 0)
                        {
                            if (this.MaxResults > 500)
                                this.pvTemplates[0].iMaxResultPoints = 500;
                            else
                                this.pvTemplates[0].iMaxResultPoints = this.MaxResults;
                        }
                        else
                        {
                            this.pvTemplates[0].iMaxResultPoints = 500;
                        }

                        if (this.oVt[0] != null)  // perform search
                        {
                            // In edit mode the linked tool is asked for a single result, so
                            // editing places only one search.
                            if (oMode == OperationMode.VsEditMode)
                                this.oVt[0].Doit(oMode, ReturnMode.VsReturnOne, isRemote);
                            else
                                this.oVt[0].Doit(oMode, ReturnMode.VsReturnAll, isRemote);

                            // When the link has results, the list is cleared once and then filled
                            // across all linked results. resultcounter numbers the entries in
                            // order.
                            if (this.oVt[0].Result.ResultCount > 0)
                            {
                                this.Result.Results.Clear();

                                int resultcounter = 0;
                                // ResultSelect is 1-based here. iFind runs from 1 to ResultCount,
                                // and the same iFind becomes each match's ObjectID and sData[4].
                                for (iFind = 1; iFind <= this.oVt[0].Result.ResultCount; iFind++)
                                {
                                    this.oVt[0].Result.ResultSelect = iFind;

                                    // The search rectangle's angle is the link's angle plus this
                                    // tool's own Angle. For example, a link at 30 and an Angle of
                                    // 5 gives 35.
                                    ftheta3 = (float)(this.oVt[0].Result.ResultSelected.Theta + this.Angle);

                                    // A linked result with any low 16 error bits set is skipped,
                                    // so no search is placed on it.
                                    if ((this.oVt[0].Result.ResultSelected.ObjectErrorCode & 0xFFFF) == 0)
                                    {
                                        PointF p = new PointF();
                                        // XPos and YPos are treated as coordinates in the linked
                                        // result's frame and turned into image coordinates for the
                                        // region center.
                                        p = CoordinateUtils.vsGetWorldPosition(this.oVt[0], this.XPos, this.YPos);

                                        this.FinderField.tToolRect.dCenter[0] = p.X;
                                        this.FinderField.tToolRect.dCenter[1] = p.Y;
                                        this.FinderField.tToolRect.dWidth = this.Width;
                                        this.FinderField.tToolRect.dHeight = this.Height;
                                        this.FinderField.tToolRect.dAngle = ftheta3;

                                        try
                                        {
                                            // In edit mode Find runs only while oResult reports no
                                            // results. In run mode it runs for every linked
                                            // result.
                                            if (oMode == OperationMode.VsEditMode)
                                            {
                                                if (this.oResult.ResultCount == 0)
                                                {
                                                    // MaxRecognitionTime is in milliseconds and is
                                                    // divided by 1000 for dTimeout, so 10000 becomes 10.
                                                    this.FinderField.dTimeout = this.MaxRecognitionTime / 1000f;
                                                    this.FinderField.Find(this.iOpr[(int)iOperate.oNumOfTemplates], ref this.pvTemplates);
                                                }
                                            }
                                            else
                                            {
                                                this.FinderField.dTimeout = this.MaxRecognitionTime / 1000f;
                                                this.FinderField.Find(this.iOpr[(int)iOperate.oNumOfTemplates], ref this.pvTemplates);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed Find is logged, and the flags and template
                                            // points held by the engine are read as they are.
                                            Log(ex);
                                        }
                                        this.oLastResult = (int)this.FinderField.iResultFlags;

                                        // pointcounter totals the raw engine points before the
                                        // score filter. A not-found result is therefore added only
                                        // when the engine returned no points at all, not when
                                        // every point scored too low.
                                        int pointcounter = 0;
                                        for (i = 0; i <= (this.pvTemplates.Length - 1); i++)
                                        {
                                            if (this.pvTemplates[i] != null)
                                            {
                                                var NumberOfResultPoints = this.pvTemplates[i].iNumResultPoints;

                                                int maxfindcounter = 0;
                                                // maxfindcounter restarts for each template in each
                                                // linked search. MaxFinds therefore limits matches
                                                // per template per placement, while MaxResults
                                                // limits the whole list; either is ignored when
                                                // negative.
                                                for ( j = 0; j <= (NumberOfResultPoints - 1); j++)
                                                {
                                                    if ((this.MaxResults >= 0 && this.oResult.Results.Count >= this.MaxResults )
                                                        || (this.MaxFinds >= 0 && maxfindcounter >= this.MaxFinds))
                                                        break;

                                                    // A point is accepted when its engine score, cast to
                                                    // float, is at least MinResultScore, which is
                                                    // clamped to the range 0 to 1.
                                                    if ((float)(this.pvTemplates[i].ptFPoint[j].dScore) >= this.MinResultScore)
                                                    {
                                                        // With VsReturnOne, no further accepted match is
                                                        // added after the first, even if that first one
                                                        // carried an error code.
                                                        if (rMode == ReturnMode.VsReturnOne && resultcounter > 0)
                                                            break;

                                                        double[] oPoint = new double[2];
                                                        double[] oDia = new double[2];
                                                        double[] oAng = new double[2];
                                                        double[] Ang = new double[1];
                                                        oPoint[0] = this.pvTemplates[i].ptFPoint[j].dLoc[0];
                                                        oPoint[1] = this.pvTemplates[i].ptFPoint[j].dLoc[1];
                                                        oAng[0] = this.pvTemplates[i].ptFPoint[j].dOrientation;

                                                        VisionResult Result = new VisionResult();
                                                        Result.sData = new float[5];
                                                        if (this.DebugConsole)
                                                        {
                                                            Log("Finder -" + StringUtils.ToString(j) + "-", false);
                                                            Log("FinderX: " + StringUtils.ToString(this.pvTemplates[i].ptFPoint[j].dLoc[0]), false);
                                                            Log("FinderY: " + StringUtils.ToString(this.pvTemplates[i].ptFPoint[j].dLoc[1]), false);
                                                            Log("FinderT: " + StringUtils.ToString(this.pvTemplates[i].ptFPoint[j].dOrientation), false);
                                                        }
                                                        if (this.sSize[(int)eAsize.oXoffset] != 0 || this.sSize[(int)eAsize.oYoffset] != 0 || this.sSize[(int)eAsize.oAngleOffset] != 0)
                                                        {
                                                            PointF o = CoordinateUtils.vsGetWorldPosition(new VisionResult { Xpos = this.pvTemplates[i].ptFPoint[j].dLoc[0], Ypos = this.pvTemplates[i].ptFPoint[j].dLoc[1], Theta = this.pvTemplates[i].ptFPoint[j].dOrientation }, this.OffsetX, this.OffsetY);
                                                            Result.Xpos = o.X;
                                                            Result.Ypos = o.Y;
                                                            Result.Theta = this.pvTemplates[i].ptFPoint[j].dOrientation + this.OffsetAngle;
                                                        }
                                                        else
                                                        {
                                                            Result.Xpos = this.pvTemplates[i].ptFPoint[j].dLoc[0];
                                                            Result.Ypos = this.pvTemplates[i].ptFPoint[j].dLoc[1];
                                                            Result.Theta = this.pvTemplates[i].ptFPoint[j].dOrientation;
                                                        }
                                                        // ObjectID records which linked result placed the
                                                        // search, while ObjectIndex is the running position
                                                        // in this tool's list.
                                                        Result.ObjectID = iFind;
                                                        Result.ObjectIndex = resultcounter;
                                                        // sData follows ResultIndex: score, X scale, Y
                                                        // scale, the recognition time of the last Find
                                                        // (shared by all its points), and the linked result
                                                        // number.
                                                        Result.sData[0] = (float)this.pvTemplates[i].ptFPoint[j].dScore;
                                                        Result.sData[1] = (float)this.pvTemplates[i].ptFPoint[j].dScale[0];
                                                        Result.sData[2] = (float)this.pvTemplates[i].ptFPoint[j].dScale[1];
                                                        Result.sData[3] = (float)this.FinderField.dRecogTime;
                                                        Result.sData[4] = iFind;
                                                        // Only the low 16 bits of the engine flags are kept.
                                                        // A result counts as clean when all of them are
                                                        // zero.
                                                        Result.ObjectErrorCode = (int)this.FinderField.iResultFlags & 0xFFFF;
                                                        // InspectionTest may set InspectStatus to -1, and it
                                                        // records the measured value before the result is
                                                        // stored.
                                                        this.InspectionTest(ref Result);
                                                        this.oResult.Results.Add(Result);
                                                        resultcounter++;
                                                        maxfindcounter++;

                                                        // A clean result in VsReturnOne mode ends the run
                                                        // here, which also skips the not-found check.
                                                        if (Result.ObjectErrorCode == 0 & rMode == ReturnMode.VsReturnOne)
                                                        {
                                                            this.IsComplete = true;
                                                            return this.oLastResult; // exit search
                                                        }
                                                    }
                                                    
                                                }

                                                pointcounter += this.pvTemplates[i].iNumResultPoints;
                                            }
                                        }
                                        // The not-found result uses this tool's own XPos, YPos and
                                        // Angle, not the transformed position, and takes the
                                        // ObjectID of the currently selected linked result.
                                        if (pointcounter == 0 && this.ResultOnNotFound == true)
                                        {
                                            VisionResult notfoundresult = new VisionResult();
                                            notfoundresult.sData = new float[5];
                                            notfoundresult.Xpos = this.XPos;
                                            notfoundresult.Ypos = this.YPos;
                                            notfoundresult.Theta = this.Angle;
                                            notfoundresult.ObjectID = this.oVt[0].Result.ResultSelected.ObjectID;
                                            notfoundresult.ObjectIndex = resultcounter;
                                            notfoundresult.sData[4] = iFind;
                                            resultcounter++;
                                            // With an inspection type set, the not-found result is
                                            // inspected and given error code 0. Otherwise its
                                            // status is set from true and it carries
                                            // VpResultNotFound.
                                            if (this.InspectType != Finder.FInspectType.NONE)
                                            {
                                                this.InspectionTest(ref notfoundresult);
                                                notfoundresult.ObjectErrorCode = 0;
                                            }
                                            else
                                            {
                                                notfoundresult.InspectStatus = true.ConvertToInteger();
                                                notfoundresult.ObjectErrorCode = unchecked((int)ErrorCodes.VpResultNotFound);
                                            }

                                            this.Result.Results.Add(notfoundresult);
                                        }
                                    }
                                }
                                // All linked results have been handled. The returned flags come
                                // from the last Find that ran.
                                this.IsComplete = true;
                                return this.oLastResult; // exit search
                            }
                            else // search has no results
                            {
                                this.IsComplete = true;
                                return this.oLastResult; // exit search
                            }
                        }
                        else // no tool link
                        {
                            // With no link, the region is placed directly at XPos, YPos, Width,
                            // Height and Angle.
                            this.FinderField.tToolRect.dCenter[0] = this.XPos;
                            this.FinderField.tToolRect.dCenter[1] = this.YPos;
                            this.FinderField.tToolRect.dWidth = this.Width;
                            this.FinderField.tToolRect.dHeight = this.Height;
                            this.FinderField.tToolRect.dAngle = this.Angle;

                            try
                            {
                                // Results are cleared before the mode check, and the run-mode
                                // branch clears them again.
                                this.oResult.Results.Clear();

                                if (oMode == OperationMode.VsEditMode)
                                {
                                    // If oResult still reports results, the edit-mode run
                                    // completes without searching.
                                    if (this.oResult.ResultCount == 0)
                                    {
                                        if (this.DebugConsole)
                                        {
                                            Log("Finder.Find", false);
                                        }
                                        this.FinderField.dTimeout = this.MaxRecognitionTime / 1000f;
                                        this.FinderField.Find(this.iOpr[(int)iOperate.oNumOfTemplates], ref this.pvTemplates);
                                    }
                                    else
                                    {
                                        this.IsComplete = true;
                                        return this.oLastResult;
                                    }
                                }
                                else
                                {
                                    this.oResult.Results.Clear();
                                    if (this.DebugConsole)
                                    {
                                        Log("Finder.Find", false);
                                    }
                                    this.FinderField.dTimeout = this.MaxRecognitionTime / 1000f;
                                    this.FinderField.Find(this.iOpr[(int)iOperate.oNumOfTemplates], ref this.pvTemplates);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log(ex);
                                // Only one retry is allowed. After InitTool rebuilds the engine,
                                // continue reruns every check from the top. A second failure falls
                                // through to break with whatever points the engine holds.
                                if (itry > 0)
                                {
                                    itry--; // decrement count to prevent infinite loop
                                    this.InitTool();
                                    continue;
                                }
                            }
                            // Leaves the loop to collect points. The linked path never reaches
                            // this line because each of its branches returns.
                            break;
                        }
                    }
                    else
                    {
                        this.IsComplete = true;
                        return this.oLastResult; // exit execution
                    }
                }
                else // Library not initilized yet
                {
                    this.IsComplete = true;
                    return this.oLastResult;
                }
            }
            // The flags are read after the loop, so a logged second failure still reports the
            // engine's current flags.
            this.oLastResult = (int)this.FinderField.iResultFlags;

            // nNumOfTemplates counts raw engine points across all templates, as pointcounter does
            // on the linked path. nNumOfResults counts the accepted ones.
            int nNumOfTemplates = 0;
            int nNumOfResults = 0;
            int k = 0;

            for (k = 0; k <= (this.pvTemplates.Length - 1); k++)
            {
                if (this.pvTemplates[k] != null)
                {
                    for (i = 0; i <= (this.pvTemplates[k].iNumResultPoints - 1); i++)
                    {
                        // MaxResults is checked against the whole list before each point.
                        // VsReturnOne stops after the first accepted point.
                        if ((this.MaxResults >= 0 && this.oResult.Results.Count >= this.MaxResults )
                               || ( rMode == ReturnMode.VsReturnOne && nNumOfResults > 0))
                            break; // exit loop

                        if ((float)(this.pvTemplates[k].ptFPoint[i].dScore) >= this.MinResultScore)
                        {
                            double[] oPoint = new double[2];
                            double[] oDia = new double[2];
                            double[] oAng = new double[2];
                            double[] Ang = new double[1];
                            oPoint[0] = this.pvTemplates[k].ptFPoint[i].dLoc[0];
                            oPoint[1] = this.pvTemplates[k].ptFPoint[i].dLoc[1];
                            oAng[0] = this.pvTemplates[k].ptFPoint[i].dOrientation;

                            VisionResult Result = new VisionResult();
                            Result.sData = new float[5];
                            if (this.DebugConsole)
                            {
                                Log("Finder -" + StringUtils.ToString(i) + "-", false);
                                Log("FinderX: " + StringUtils.ToString(this.pvTemplates[k].ptFPoint[i].dLoc[0]), false);
                                Log("FinderY: " + StringUtils.ToString(this.pvTemplates[k].ptFPoint[i].dLoc[1]), false);
                                Log("FinderT: " + StringUtils.ToString(this.pvTemplates[k].ptFPoint[i].dOrientation), false);
                            }
                            if (this.sSize[(int)eAsize.oXoffset] != 0 || this.sSize[(int)eAsize.oYoffset] != 0 || this.sSize[(int)eAsize.oAngleOffset] != 0)
                            {
                                PointF oWorld = CoordinateUtils.vsGetWorldPosition(new VisionResult { Xpos = this.pvTemplates[k].ptFPoint[i].dLoc[0], Ypos = this.pvTemplates[k].ptFPoint[i].dLoc[1], Theta = this.pvTemplates[k].ptFPoint[i].dOrientation }, this.OffsetX, this.OffsetY);
                                Result.Xpos = oWorld.X;
                                Result.Ypos = oWorld.Y;
                                Result.Theta = this.pvTemplates[k].ptFPoint[i].dOrientation + this.OffsetAngle;
                            }
                            else
                            {
                                Result.Xpos = this.pvTemplates[k].ptFPoint[i].dLoc[0];
                                Result.Ypos = this.pvTemplates[k].ptFPoint[i].dLoc[1];
                                Result.Theta = this.pvTemplates[k].ptFPoint[i].dOrientation;
                            }
                            // Without a link, ObjectID and sData[4] hold the 0-based template
                            // index k, and ObjectIndex holds the point's position within that
                            // template. For example, the third point of the second template gives
                            // ObjectID 1 and ObjectIndex 2.
                            Result.ObjectID = k;
                            Result.ObjectIndex = i;
                            Result.sData[0] = (float)this.pvTemplates[k].ptFPoint[i].dScore;
                            Result.sData[1] = (float)this.pvTemplates[k].ptFPoint[i].dScale[0];
                            Result.sData[2] = (float)this.pvTemplates[k].ptFPoint[i].dScale[1];
                            Result.sData[3] = (float)this.FinderField.dRecogTime;
                            Result.sData[4] = k;
                            Result.ObjectErrorCode = (int)this.FinderField.iResultFlags & 0xFFFF;
                            this.InspectionTest(ref Result);
                            this.oResult.Results.Add(Result);
                            nNumOfResults++;
                            if (Result.ObjectErrorCode == 0 & rMode == ReturnMode.VsReturnOne)
                            {
                                this.IsComplete = true;
                                return this.oLastResult; // exit search
                            }
                        }
                    }

                    nNumOfTemplates += this.pvTemplates[k].iNumResultPoints;
                }
            }

            // Same not-found rule as the linked path, except that ObjectID keeps its default and
            // sData[4] is 0.
            if (nNumOfTemplates == 0 && this.ResultOnNotFound == true)
            {
                VisionResult Result = new VisionResult();
                Result.sData = new float[5];
                Result.Xpos = this.XPos;
                Result.Ypos = this.YPos;
                Result.Theta = this.Angle;
                Result.sData[4] = 0;

                if (this.InspectType != Finder.FInspectType.NONE)
                {
                    this.InspectionTest(ref Result);
                    Result.ObjectErrorCode = 0;
                }
                else
                {
                    Result.InspectStatus = true.ConvertToInteger();
                    Result.ObjectErrorCode = unchecked((int)ErrorCodes.VpResultNotFound);
                }

                this.Result.Results.Add(Result);
            }

            // Completing here means repeated Doit calls return this outcome until ClearLinks.
            this.IsComplete = true;

            return this.oLastResult;
        }
        /// <summary>
        /// Always clears this tool's IsComplete so that the next Doit searches again. In edit mode
        /// only the link's flag is reset and existing results stay. In run mode the results and
        /// flags are cleared and the reset cascades through the link's ClearLinks. With no link, or
        /// with any other mode, nothing else changes. Returns 0.
        /// </summary>
        public int ClearLinks(OperationMode mode)
        {
            this.IsComplete = false;
            if (this.oVt[0] != null)
            {
                switch (mode)
                {
                    case OperationMode.VsEditMode:
                        this.oVt[0].IsComplete = false;
                        break;
                    case OperationMode.VsRunMode:
                        this.Result.Results.Clear();
                        this.oLastResult = 0;
                        this.oVt[0].ClearLinks(mode);
                        break;
                }
            }

            return 0; // success
        }
        /// <summary>
        /// Drops the link only when vsTool is the same object reference. Any other tool leaves the
        /// link unchanged. Returns 0.
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == this.oVt[0])
            { this.oVt[0] = null; }

            return 0; // success
        }
        /// <summary>
        /// After the base class stores the handles, Result gets a new empty list, which Doit and
        /// InitTool clear and fill.
        /// </summary>
        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            this.Result.Results = new ArrayList();
        }
        /// <summary>
        /// Rebuilds the engine from the current templates. Call it once the handles are set and the
        /// templates exist, for example after Load. A template without a VisionTemplate stops it
        /// with a log message and a return of 0 before any engine is built, so the previous engine
        /// stays in place.
        /// </summary>
        public int InitTool() // initialize library variables
        {

            this.obCamImage = this.CameraImage.ImageHandle;
            // Array.Resize keeps the existing values and pads to 21 entries, so slot 11
            // (oMaxFinds) can always be addressed.
            Array.Resize(ref this.iOpr, 21);

            // 0 is normalised to -1, the same rule the MaxFinds setter applies, so 0 never limits
            // finds.
            if (this.iOpr[(int)iOperate.oMaxFinds] == 0)
                this.iOpr[(int)iOperate.oMaxFinds] = -1;

            this.Result.Results.Clear();
            // pvTemplates is rebuilt in the same order as templates. The Array.Resize inside the
            // loop keeps the length equal to the count already allocated.
            this.pvTemplates = new FTemplate[this.templates.Count];
            int i = 0;
            foreach (var t in this.templates)
            {
                if (t.VisionTemplate == null)
                {
                    Log(" Corrupted Template, Please delete '" + t.Name, false);
                    return 0;
                }
                Array.Resize(ref this.pvTemplates, i + 1);
                this.pvTemplates[i] = t.VisionTemplate;
                i++;
            }

            ObmeRel.vbVsToolRect vtool = new ObmeRel.vbVsToolRect();

            vtool.dCenter = new double[2] {
				this.XPos, this.YPos
			};
            vtool.dWidth = this.Width;
            vtool.dHeight = this.Height;
            vtool.dAngle = this.Angle;

            // The third constructor argument is 0 here, whereas Plan passes the oNumOfTemplates
            // count in that position.
            this.FinderField = new ObmeRel.Finder(this.obCamImage.oCamImage, vtool, 0, ref this.pvTemplates);
            this.FinderField.tToolRect = vtool;

            // A timeout still at its unset 0 becomes 100000 ms, which is 100 s once Doit divides
            // it by 1000.
            if (this.MaxRecognitionTime <= 0)
                this.MaxRecognitionTime = 100000f;
            // When no template needs teaching, the Plan setter runs at once and replaces the
            // engine built just above.
            if (!this.TrainingRequired)
                this.Plan = true;

            return 0;
        }
        /// <summary>
        /// Sets up a new tool: one template with a GUID name, an engine rectangle centered in the
        /// camera frame, and a training window at 75% of the region. It reads CameraImage and
        /// HardwareCamera, so InitializeHandles must run first.
        /// </summary>
        public void InitToolProperties()
        {
            var oCamImage = this.CameraImage.ImageHandle; // get the image handle from the camera object
            this.obCamImage = oCamImage;
            // The current date and time, formatted by StringUtils, becomes the default name.
            this.Name = StringUtils.ToString(DateTime.Now);

            this.ShowResults = VsResultType.FRAME; // show frame until fixed
            this.MaxResults = -1; // return all available results.

            FinderTemplate t = new FinderTemplate();
            t.Name = Guid.NewGuid().ToString();
            t.InitializeHandles(VisionSystem, LogService, CameraNumber);
            t.InitToolProperties();
            this.templates.Add(t);

             // only build a single template to start
            this.pvTemplates = new FTemplate[1];
            this.pvTemplates[0] = t.VisionTemplate;

            ObmeRel.vbVsToolRect vtool = new ObmeRel.vbVsToolRect();
            // Initial engine rectangle. For a 1280 by 960 frame the center is (640, 480), the
            // width 853.3 and the height 800.
            vtool.dCenter = new double[2] {
				this.HardwareCamera.Information.FrameWidth / 2d, this.HardwareCamera.Information.FrameHeight / 2d
			};
           vtool.dWidth = this.HardwareCamera.Information.FrameWidth / 1.5d;
            vtool.dHeight = this.HardwareCamera.Information.FrameHeight / 1.2d;
            vtool.dAngle = 0;
            
            try
            {
                // A timeout of 10000 ms and a MinResultScore of 0 accept every point until they
                // are tightened.
                this.FinderField = new ObmeRel.Finder();
                this.FinderField.iPercentClipped = 0;
                this.PercentageClipped = 0;
                this.MaxRecognitionTime = 10000;
                this.MinResultScore = 0;
            }
            catch (Exception ex)
            {
                this.Log(ex);
            }
            this.FinderField.tToolRect = vtool;
            this.FinderField.eDisplayMode = (DisplayMode)100;

            oCamImage.EraseToolGraphics(oCamImage.oCamImage);
            this.iOpr[(int)iOperate.oNumOfTemplates] = 1;                  // only one template to start
            this.MaxFinds = -1;

            // InitializeRectangularRoi sets the region from the camera. The training window below
            // is derived from it, so this call must come first.
            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);

            this.TrainingAngle = 0;
            this.TrainingXPos = this.XPos;
            this.TrainingYPos = this.YPos;
            // The training window shares the region's position at 75% of its size. For example, a
            // 400 by 300 region gives a 300 by 225 window.
            this.TrainingWidth = this.Width * 0.75f;
            this.TrainingHeight = this.Height * 0.75f;
        }

        /// <summary>
        /// Saves each template through its own SaveTool and returns 0 whatever they return. This
        /// tool's settings go through Save.
        /// </summary>
        public override int SaveTool(string savePath)
        {
            foreach (var t in this.Templates)
            {
                t.SaveTool(savePath);
            }

            return 0;
        }

        /// <summary>
        /// Releases the engine, then each template, then empties the list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            FinderField?.Dispose();

            foreach (var t in this.Templates)
                t?.Dispose();

            this.templates.Clear();
        }

        /// <summary>
        /// Does nothing. Cleanup happens only through Dispose.
        /// </summary>
        ~Finder()
        {
        }
        #region clone
        /// <summary>
        /// Creates a new tool with the same handles and runs InitTool on it before any values are
        /// copied. It then copies only the region, the training window, the debug flag and the
        /// clipping percentage. Templates, offsets, the link, the timeout, and the result and
        /// inspection settings stay at the copy's defaults.
        /// </summary>
        public IVisionTool Clone()
        {
            Finder copy = new Finder();
            copy.InitializeHandles(VisionSystem, LogService, CameraNumber);
            copy.InitTool();
            copy.Height = this.Height;
            copy.Width = this.Width;
            copy.XPos = this.XPos;
            copy.YPos = this.YPos;
            copy.TrainingWidth = this.TrainingWidth;
            copy.TrainingHeight = this.TrainingHeight;
            copy.TrainingXPos = this.TrainingXPos;
            copy.TrainingYPos = this.TrainingYPos;
            copy.TrainingAngle = this.TrainingAngle;
            copy.OutputToConsole = this.OutputToConsole;
            copy.PercentageClipped = this.PercentageClipped;
            return copy;
        }
        #endregion // clone

        #region Serial Commands

        /// <summary>
        /// Set or Query specified tool properties.
        /// </summary>
        /// <param name="Mode"></param>
        /// <param name="PropertyName"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public override ErrorCodes PropertyQuery(PropertyAccess Mode, string PropertyName, ref string Value)
        {
            // Names are matched exactly in lower case. Anything unmatched, including a mixed-case
            // name, goes to the base class with the original PropertyName.
            ErrorCodes errcode = ErrorCodes.NoError;

            // Check if this is an encapsulated template property.

            var template = this.Templates.FirstOrDefault();

            // A null name is treated as empty and so reaches the base class.
            var prop = PropertyName ?? "";
            if (prop.StartsWith("template"))
            {
                if (template == null)
                    return ErrorCodes.VpNotLicensed;
                // The 8-character prefix template is stripped and the rest is forwarded to the
                // first template, so templatedepth becomes depth. Only that first template can be
                // reached this way, and with no template VpNotLicensed is returned.
                prop = prop.Substring(8);
                return template.PropertyQuery(Mode, prop, ref Value);
            }

            switch (prop)
            {
                // Get reports whether training is needed. Set passes a Train call to the
                // ExecutionManager with int.MaxValue rather than running it inline.
                case "train":
                case "retrain":

                    if (Mode == PropertyAccess.Get)
                        Value = StringUtils.ToString(this.TrainingRequired);
                    else
                    {
                        this.VisionSystem.ExecutionManager.Invoke(() => { Train = true; }, int.MaxValue);
                    }
                    break;

                // Get always reports false. Set passes Plan to the ExecutionManager the same way
                // Train is passed.
                case "plan":
                case "replan":

                    if (Mode == PropertyAccess.Get)
                    {
                        Value = StringUtils.ToString(false);
                    }
                    else
                    {
                        this.VisionSystem.ExecutionManager.Invoke(() => { Plan = true; }, int.MaxValue);
                    }


                    break;

                // The first template's high-resolution score minimum. Set parses Value with
                // ConvertToSingle, and with no template VpNotLicensed is returned.
                case "scorehiresmin":

                    if (template != null)
                    {
                        if (Mode == PropertyAccess.Get)
                            Value = StringUtils.ToString(template.ScoreHiResMin);
                        else
                            template.ScoreHiResMin = Value.ConvertToSingle();
                    }
                    else
                        errcode = ErrorCodes.VpNotLicensed;
                    break;

                // The low-resolution counterpart of scorehiresmin, with the same template
                // requirement.
                case "scoreloresmin":

                    if (template != null)
                    {
                        if (Mode == PropertyAccess.Get)
                            Value = StringUtils.ToString(template.ScoreLoResMin);
                        else
                            template.ScoreLoResMin = Value.ConvertToSingle();
                    }
                    else
                        errcode = ErrorCodes.VpNotLicensed;

                    break;

                // The training-window entries write straight into the sSize training slots, and
                // the next Train uses them.
                case "trainingxpos":

                    if (Mode == PropertyAccess.Get)
                        Value = StringUtils.ToString(this.TrainingXPos);
                    else
                        this.TrainingXPos = Value.ConvertToSingle();

                    break;

                case "trainingypos":

                    if (Mode == PropertyAccess.Get)
                        Value = StringUtils.ToString(this.TrainingYPos);
                    else
                        this.TrainingYPos = Value.ConvertToSingle();

                    break;

                case "trainingangle":

                    if (Mode == PropertyAccess.Get)
                        Value = StringUtils.ToString(this.TrainingAngle);
                    else
                        this.TrainingAngle = Value.ConvertToSingle();

                    break;

                case "trainingwidth":

                    if (Mode == PropertyAccess.Get)
                        Value = StringUtils.ToString(this.TrainingWidth);
                    else
                        this.TrainingWidth = Value.ConvertToSingle();

                    break;

                case "trainingheight":

                    if (Mode == PropertyAccess.Get)
                        Value = StringUtils.ToString(this.TrainingHeight);
                    else
                        this.TrainingHeight = Value.ConvertToSingle();

                    break;

                // Read-only. A Set returns NoError without changing anything, and a Get returns
                // the first template's image file.
                case "activetemplateimagefile":

                    if (template != null)
                    {
                        if (Mode != PropertyAccess.Get)
                            return errcode;

                        Value = template.ActiveTemplateImageFile;
                    }
                    else
                        errcode = ErrorCodes.VpNotLicensed;

                    break;

                default:
                    errcode = base.PropertyQuery(Mode, PropertyName, ref Value);
                    break;
            }

            return errcode;
        }
        #endregion

        #region PreProcessExecutionCheck

        /// <summary>
        /// Blocks execution with VsNotTrained while any template still needs teaching. An empty
        /// template list passes.
        /// </summary>
        public override ErrorCodes PreProcessExecutionCheck()
        {
            if (TrainingRequired)
                return ErrorCodes.VsNotTrained;

            return ErrorCodes.NoError;
        }

        #endregion

        #endregion
        /// <summary>
        /// Get maps the linked tool to its name through the base class. Set clears the link first,
        /// so a name that cannot be resolved leaves the tool unlinked. On success, the position and
        /// angle read before linking are assigned again through their setters once the link is in
        /// place.
        /// </summary>
        [Category("3. Operation"), DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        // Select the relative tool.
        public string RelativeToolName
        {
            get
            {
                return this.GetRelativeToolName(oVt[0]);
            }
            set
            {

                this.oVt[0] = null;
                var tool = GetRelativeTool(value);

                if (tool != null)
                {
                    var xpos = this.XPos;
                    var ypos = this.YPos;
                    var rtheta = this.Angle;
                    this.oVt[0] = tool;
                    this.XPos = (float)xpos;
                    this.YPos = (float)ypos;
                    this.Angle = (float)rtheta;
                }

            }
        }

        /// <summary>
        /// Get is the label shown in the editor. Set takes a vision tool name. The value new
        /// template, in any case, is ignored. A name missing from VisionSystem.VisionTools changes
        /// nothing, and a name already in Templates only logs a message. A found tool is cast to
        /// FinderTemplate and appended through VsAddTemplate.
        /// </summary>
        [Browsable(false)]
        [Category("3. Operation"), DefaultValue("")]
        [Description("Add a template to the collection.")]
        public string TemplateAdd
        {
            get
            {
                return "Add Template";
            }
            set
            {
                if (value.ToLower() == "new template")
                    return;

                foreach (var tool in VisionSystem.VisionTools) // find tool
                {
                    IVisionTool temptool = tool;

                    if (temptool.Name == value) // find tool
                    {
                        foreach (var existingtool in Templates) // does it already exist
                        {
                            temptool = existingtool;

                            if (temptool.Name == value) // already part of collection
                            {
                                Log("This template is already part of the collection.", false);
                                return;
                            }
                        }
                        foreach (var existingtool in VisionSystem.VisionTools) // does it already exist
                        {
                            temptool = existingtool;

                            if (temptool.Name == value) // add it
                            {
                                FinderTemplate temp = (FinderTemplate)temptool;
                                VsAddTemplate(ref temp);
                                temptool = temp;
                                return;
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first template whose name equals value. VsRemoveTemplate refuses to remove
        /// the last remaining one.
        /// </summary>
        [Browsable(false)]
        [Category("3. Operation"), DefaultValue("")]
        [Description("Remove template from the collection.")]
        public string TemplateRemove
        {
            get
            {
                return "Remove Template";
            }
            set
            {
                foreach (var tool in Templates) // find tool
                {
                    IVisionTool temptool = tool;

                    if (temptool.Name == value) // find tool
                    {
                        FinderTemplate temp = (FinderTemplate)temptool;
                        VsRemoveTemplate(ref temp);
                        return;
                    }
                }
            }
        }

        #region 3. Operation
        /// <summary>
        /// Setting true re-teaches every template and plans them against the training window.
        /// Setting false does nothing, and Get is always false. Every template is flagged for
        /// teaching first, so the inner if is always entered. An early return or a caught exception
        /// leaves those flags set, so TrainingRequired stays true and Doit keeps refusing to
        /// search.
        /// </summary>
        [Browsable(false)]
        [Description("If set to true will Train the current finder tool")]
        [Category("3. Operation"), DefaultValue(0)]
        public bool Train
        {
            get
            {
                return false;
            }

            set
            {
                ObmeRel.vbVsToolRect T_Tool = new ObmeRel.vbVsToolRect();

                if (value)
                {
                    try
                    {
                        // pvTemplates is resized to the template count and refilled in list order.
                        // The index-based copy-back after planning relies on that order.
                        Array.Resize(ref this.pvTemplates, Templates.Length);
                        FinderTemplate t;
                        int index = 0;
                        bool boundaryerror = false;
                        // update all templates before training
                        foreach (FinderTemplate item in Templates)
                        {
                            t = item;
                            t.IsTeachRequired = true;

                            if (t.IsTeachRequired ) // only teach if required
                            {
                                t.IsPlanRequired = true; // has it been planned?
                                // Auto speed is reset to -1 and auto depth to 6 before the
                                // template's own Doit. After planning, the values copied back
                                // replace these while the auto modes are on.
                                if (t.SpeedAutoSet == FinderTemplate.AutoScoreMode.YES || t.SpeedAutoSet == FinderTemplate.AutoScoreMode.THIS_TIME_ONLY)
                                    t.InternalSpeed = -1;
                                if (t.DepthAutoSet == FinderTemplate.AutoScoreMode.YES || t.DepthAutoSet == FinderTemplate.AutoScoreMode.THIS_TIME_ONLY)
                                    t.Depth = 6;
                                t.Doit(OperationMode.VsEditMode, ReturnMode.VsReturnAll, false);
                                t.IsPlanRequired = false;
                            }
                            this.pvTemplates[index] = t.VisionTemplate;   // update anyway
                            index++;

                            // When ToolUtils.CheckChildBoundary reports true, the error is
                            // remembered, but the loop continues so every template is still
                            // refreshed and copied.
                            if (ToolUtils.CheckChildBoundary(obCamImage, this, t))
                                boundaryerror = true;
                        }
                        T_Tool.dCenter = new double[2] {
							this.sSize[(int)eAsize.otXpos], this.sSize[(int)eAsize.otYpos]
						};
                        T_Tool.dWidth = this.sSize[(int)eAsize.otWidth];
                        T_Tool.dHeight = this.sSize[(int)eAsize.otHeight]; ;
                        T_Tool.dAngle = this.sSize[(int)eAsize.otAngle];

                        // The old engine is disposed and a parameterless one is created, and Plan
                        // below fills it.
                        this.FinderField.Dispose();

                        this.FinderField = new ObmeRel.Finder();
                        bool stt = false;

                        #region ERROR CHECK
                        if (advancedMode == true)
                        { boundaryerror = false; }

                        // On a boundary error, Plan is still run with 0 templates and a 0 timeout
                        // and its outcome is discarded. A message about the red and yellow windows
                        // is then logged and training stops.
                        if (boundaryerror == true)
                        {

                            stt = true;
                            stt = this.FinderField.Plan(this.obCamImage.oCamImage, T_Tool, 0, ref this.pvTemplates, 0d).ConvertToBoolean();
                            string msg1 = "";


                            msg1 += "The 'Red' template window must be positioned within the bounds of the 'Yellow' training window.\r\n";
                            msg1 += "If the template width or height match that of the training window, please increase the size \r\n";
                            msg1 += "of the training window or reduce the size of the template window and try again.";

                            this.Log(msg1, false);
                            return;
                        }

                        // Check if training pattern goes off the edge of the image.

                        int iWid = (int)Math.Round(pvTemplates[0].tPixelRect.dWidth - 1);
                        // The first template's mask is copied into an array sized from its pixel
                        // rectangle. A width of 64.4 gives Round(63.4) = 63, so 64 columns. If the
                        // stored mask is smaller, the first out-of-range read throws, the
                        // exception is logged and ToolUtils.ResizeByteArray supplies the mask
                        // instead. Only template 0 is checked.
                        int iHgt = (int)Math.Round(pvTemplates[0].tPixelRect.dHeight - 1);

                        byte[,] bMask = new byte[iHgt + 1, iWid + 1];
                        bool maskResized = false;

                        for (int row = 0; row <= iHgt && !maskResized; row++)
                        {
                            for (int col = 0; col <= iWid; col++)
                            {
                                try
                                {
                                    bMask[row, col] = this.pvTemplates[0].pbMask[row, col];
                                }
                                catch (Exception ex)
                                {
                                    Log(ex);
                                    bMask = ToolUtils.ResizeByteArray(ref this.pvTemplates[0].pbMask, iHgt, iWid);
                                    maskResized = true;
                                    break;
                                }
                            }
                        }

                        this.pvTemplates[0].pbMask = bMask;

                        #endregion // ERROR CHECK

                        try
                        {
                            // Passes the oNumOfTemplates value from iOpr, where the boundary-error
                            // call above passes 0. A thrown exception logs a calibration hint and
                            // stops training.
                            stt = this.FinderField.Plan(this.obCamImage.oCamImage, T_Tool, this.iOpr[(int)iOperate.oNumOfTemplates], ref this.pvTemplates, 120).ConvertToBoolean();     // 120 secs training time out             
                        }
                        catch (Exception ex)
                        {
                            Log(ex);
                            string msg1 = "Critical Finder error during planning.\r\n";
                            msg1 += "The calibration for this camera may be outside the range from\r\n";
                            msg1 += "the original calibration used to teach this Finder.";
                            this.Log(msg1, false);
                            return;
                        }
                        // A true return from Plan is treated as a timeout, and training stops with
                        // the templates still flagged for teaching.
                        if (stt == true)
                        {
                            string msg1 = "";
                            msg1 += "The Finder has timed out during the training process.\r\n";
                            msg1 += "There are a few possible reasons this may happen:\r\n";
                            msg1 += "1. Duplicate parts of the same type are in the 'Yellow' training window.\r\n";
                            msg1 += "2. The object search angle is not set properly (i.e. circular part with +/- 180 search range).\r\n";
                            msg1 += "3. The 'Red' template window does not contain any noticable pattern to train.\r\n\r\n";
                            msg1 += "Please make appropriate adjustments and try again.";

                            this.Log(msg1, false);
                            return;
                        }

                        // Only clean low 16 bits copy the planned values back. The copies go to
                        // the template in Templates with the same name and type, and index
                        // assumes pvTemplates and Templates share one order.
                        if (((int)this.FinderField.iResultFlags & 0xFFFF) == 0)   // no error message, update all templates
                        {
                            this.FinderField.eDisplayMode = (DisplayMode)100; // hide displayed result

                            index = 0;
                            foreach (FinderTemplate item in Templates) // only update templates
                            {
                                foreach (var vt in Templates)
                                {
                                    string vstname = vt.Name ?? "";
                                    string tempname = item.Name ?? "";

                                    if (vstname == tempname && vt.GetType() == item.GetType())
                                    {
                                        IVisionTool tool = vt;
                                        FinderTemplate tempfinder = (FinderTemplate)tool;
                                        tempfinder.Depth = pvTemplates[index].iDepth;

                                        // With YES, the planned minimum scores are taken every
                                        // time. With THIS_TIME_ONLY they are taken once and the
                                        // mode switches to NO. With NO, the manual scores are
                                        // written back into pvTemplates so the engine uses them.
                                        switch (tempfinder.ScoreAutoSetMin)
                                        {
                                            case FinderTemplate.AutoScoreMode.YES:
                                                tempfinder.ScoreHiResMin = (float)pvTemplates[index].dHiResMinScore;
                                                tempfinder.ScoreLoResMin = (float)pvTemplates[index].dLoResMinScore;
                                                break;
                                            case FinderTemplate.AutoScoreMode.THIS_TIME_ONLY:
                                                tempfinder.ScoreHiResMin = (float)pvTemplates[index].dHiResMinScore;
                                                tempfinder.ScoreLoResMin = (float)pvTemplates[index].dLoResMinScore;
                                                tempfinder.ScoreAutoSetMin = FinderTemplate.AutoScoreMode.NO;    // disable autoset
                                                break;
                                            case FinderTemplate.AutoScoreMode.NO:
                                                this.pvTemplates[index].dHiResMinScore = tempfinder.ScoreHiResMin;   // preserve manual setting
                                                this.pvTemplates[index].dLoResMinScore = tempfinder.ScoreLoResMin;   // preserve manual setting
                                                break;
                                        }

                                        // Speed follows the same three modes. With NO, the
                                        // template keeps its own speed and pvTemplates keeps the
                                        // planned one.
                                        switch (tempfinder.SpeedAutoSet)
                                        {
                                            case FinderTemplate.AutoScoreMode.YES:
                                                tempfinder.InternalSpeed = pvTemplates[index].iSpeed;
                                                break;
                                            case FinderTemplate.AutoScoreMode.THIS_TIME_ONLY:
                                                tempfinder.SpeedAutoSet = FinderTemplate.AutoScoreMode.NO;    // disable autoset
                                                tempfinder.InternalSpeed = pvTemplates[index].iSpeed;
                                                break;
                                            case FinderTemplate.AutoScoreMode.NO:
                                                //Nothing to do
                                                break;
                                        }

                                        switch (tempfinder.DepthAutoSet)
                                        {
                                            case FinderTemplate.AutoScoreMode.YES:
                                                tempfinder.Depth = pvTemplates[index].iDepth;
                                                break;
                                            case FinderTemplate.AutoScoreMode.THIS_TIME_ONLY:
                                                tempfinder.Depth = pvTemplates[index].iDepth;
                                                tempfinder.DepthAutoSet = FinderTemplate.AutoScoreMode.NO;    // disable autoset
                                                break;
                                            case FinderTemplate.AutoScoreMode.NO:
                                                //Nothing to do
                                                break;
                                        }
                                        // Gain, accuracy and offset are always copied from the
                                        // plan. Clearing both flags marks the template ready for
                                        // Doit.
                                        tempfinder.GainLimit = (float)pvTemplates[index].dGainFactor;
                                        tempfinder.Accuracy = pvTemplates[index].iAccuracy;
                                        tempfinder.OffsetLimit = pvTemplates[index].iOffsetValue;
                                        tempfinder.IsPlanRequired = false;
                                        tempfinder.IsTeachRequired = false;

                                        break;
                                    }
                                }
                                index++;
                            }
                        }

                        // When the low 16 bits are nonzero, the engine's message and code are
                        // logged and FinderMode is left alone. Otherwise any higher bits are
                        // logged, the teaching flags are cleared and the tool switches to FIND.
                        if (((int)this.FinderField.iResultFlags & 0xFFFF) != 0) // some error or result information
                        {
                            Log(this.FinderField.ErrorString() + " (" + ((int)this.FinderField.iResultFlags).ToString(CultureInfo.InvariantCulture) + ")", false);
                        }
                        else
                        {
                            if (this.FinderField.iResultFlags != (ObmeRel.Finder.ResultFlags)0) // some error or result information
                            {
                                Log(this.FinderField.ErrorString() + " (" + ((int)this.FinderField.iResultFlags).ToString(CultureInfo.InvariantCulture) + ")", false);
                            }
                            foreach (FinderTemplate item in Templates) // only update templates
                            {
                                t = item;
                                t.IsTeachRequired = false;
                            }
                            this.FinderMode = Finder.FOperationMode.FIND; // set to search mode
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex);
                    }
                }
            }
        }
#endregion

        /// <summary>
        /// Setting true refreshes every template and rebuilds pvTemplates in list order. It then
        /// constructs a new engine over the search region, not the training window, and copies each
        /// planned high- and low-resolution minimum score back to its template. Get is always
        /// false, and exceptions are logged.
        /// </summary>
        [SerializationVisibility(false)]
        [Browsable(true)]
        [Description("If set to true will Plan the current finder tool")]
        [Category("3. Operation"), DefaultValue(0)]
        public bool Plan
        {
            get
            {
                return false;
            }

            set
            {
                ObmeRel.vbVsToolRect T_Tool = new ObmeRel.vbVsToolRect();
                FinderTemplate t;
                int index;

                try
                {
                    if (value)
                    {
                        pvTemplates = null;
                        pvTemplates = new ObmeRel.FTemplate[Templates.Length];

                        index = 0;

                        foreach (FinderTemplate item in Templates) // update all templates first
                        {
                            t = item;

                            t.Doit(OperationMode.VsEditMode, ReturnMode.VsReturnAll, false); // degenerate template for PlanningS
                            t.IsPlanRequired = false;
                            this.pvTemplates[index] = t.VisionTemplate;    // update anyway
                            index++;
                        }

                        T_Tool.dCenter = new double[2] {
							this.XPos, this.YPos
						};
                        T_Tool.dWidth = this.Width;
                        T_Tool.dHeight = this.Height;
                        T_Tool.dAngle = this.Angle;

                        // create a finder object for plan
                        this.FinderField.Dispose();

                        // Unlike Train, which calls Plan on a parameterless engine, this path
                        // plans by constructing the engine with the oNumOfTemplates count.
                        this.FinderField = new ObmeRel.Finder(this.obCamImage.oCamImage, T_Tool, this.iOpr[(int)iOperate.oNumOfTemplates], ref this.pvTemplates);

                        index = 0;

                        foreach (FinderTemplate item in Templates) // retreive results
                        {
                            t = item;

                            //get the results
                            t.ScoreHiResMin = (float)pvTemplates[index].dHiResMinScore;
                            t.ScoreLoResMin = (float)pvTemplates[index].dLoResMinScore;
                            t.IsPlanRequired = false;
                            index++;
                        }

                        this.FinderField.tToolRect = T_Tool;
                        this.FinderField.eDisplayMode = (DisplayMode)100; 
                    }
                }
                catch (Exception ex)
                {
                    Log(ex);
                }
            }
        }

        /// <summary>
        /// Reads and writes the engine directly, so FinderField must exist. Doit sets the value to
        /// 9999 before each search, so a value set here lasts only until then.
        /// </summary>
        [Browsable(false)]
        [Description("Number of items to attempt to locate.")]
        [Category("3. Operation"), DefaultValue(0)]
        public int LocateNumberofMatches
        {
            get
            {
                return this.FinderField.iMatchesToFind;
            }

            set
            {
                this.FinderField.iMatchesToFind = value;
            }
        }

        /// <summary>
        /// Stored in iOpr and sent to the engine by Doit on each run.
        /// </summary>
        [Description("Percentage the object is allowed to be clipped with respect to the Finders AOI.")]
        [Category("3. Operation"), DefaultValue(0)]
        public int PercentageClipped
        {
            get
            {
                return this.iOpr[(int)iOperate.oPercentClip];
            }

            set
            {
                this.iOpr[(int)iOperate.oPercentClip] = value;
            }
        }

        /// <summary>
        /// Backing field for MinResultScore. Writing it directly bypasses the setter's clamp.
        /// </summary>
        public double minResultScore;
        /// <summary>
        /// The setter clamps to the range 0 to 1, so 1.3 becomes 1 and -0.2 becomes 0. Doit
        /// compares each point's float score against it, and a point scoring exactly the minimum is
        /// kept.
        /// </summary>
        [Description("The minimum result score allowed")]
        [Category("3. Operation"), DefaultValue(0)]
        public double MinResultScore
        {
            get
            {
                return minResultScore;
            }

            set
            {
                var newValue = value;
                if (newValue < 0)
                    newValue = 0;
                else if (newValue > 1)
                    newValue = 1;
                minResultScore = newValue;
            }
        }

        /// <summary>
        /// Setting n resizes pvTemplates to n + 1 entries, so 2 gives a length of 3. VsAddTemplate
        /// instead sets the count equal to the array length.
        /// </summary>
        [Browsable(false)]
        [Description("Number of Object Locator Templates that the Finder tool can use")]
        [Category("3. Operation"), DefaultValue(0)]
        [ReadOnly(true)]
        public int NumberOfTemplates
        {
            get
            {
                return this.iOpr[(int)iOperate.oNumOfTemplates];
            }

            set
            {
                this.iOpr[(int)iOperate.oNumOfTemplates] = value;
                Array.Resize(ref this.pvTemplates, value + 1);
            }
        }

        /// <summary>
        /// A value outside 0 to pvTemplates.Length - 1 is ignored without error.
        /// </summary>
        [Browsable(false)]
        [Description("Selected Template Index")]
        [Category("3. Operation"), DefaultValue(0)]
        public int TemplateIndex
        {
            get
            {
                return this.iOpr[(int)iOperate.oTemplateIndex];
            }

            set
            {
                if (value <= (this.pvTemplates.Length - 1) & value >= 0)
                {
                    this.iOpr[(int)iOperate.oTemplateIndex] = value;
                }
            }
        }

        #region 3A. Advanced Operation
        /// <summary>
        /// In milliseconds. Nonpositive values become 10000, and Doit divides the value by 1000 for
        /// the engine.
        /// </summary>
        [Browsable(true)]
        [Description("Max time to allow finder to locate in msec")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public float MaxRecognitionTime
        {
            get
            {
                return this.sOpr[(int)sOperate.finderTimeout];
            }

            set
            {
                if (value > 0)
                {
                    this.sOpr[(int)sOperate.finderTimeout] = value;
                }
                else
                {
                    this.sOpr[(int)sOperate.finderTimeout] = 10000;
                }
            }
        }
        /// <summary>
        /// -1 means unlimited, and 0 is turned into -1. Doit applies the limit per template per
        /// placement, so 3 keeps at most three matches from each template in each search.
        /// </summary>
        [Browsable(true)]
        [Description("Max Finds per finder.  Used for repeat finders.")]
        [Category("3A. Advanced Operation"), DefaultValue(-1)]
        public int MaxFinds
        {
            get
            {
                return this.iOpr[(int)iOperate.oMaxFinds];
            }

            set
            {
                if (value == 0)
                    value = -1;
                this.iOpr[(int)iOperate.oMaxFinds] = value;
            }
        }

        /// <summary>
        /// Switches the per-match debug log lines written by Doit.
        /// </summary>
        [Browsable(false)]
        [Description("Debug Display To Console")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public bool OutputToConsole
        {
            get
            {
                return this.DebugConsole;
            }

            set
            {
                this.DebugConsole = value;
            }
        }

        /// <summary>
        /// Get has a side effect: if any template needs teaching, it switches the stored mode to
        /// TRAIN and clears the results. Setting FIND or TRAIN updates each template's
        /// IsTrainAllowed, and TRAIN also clears the results. Any other value is stored as FIND (0)
        /// without touching the templates.
        /// </summary>
        [Browsable(false)]
        [Description("Finder Operation Mode")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public FOperationMode FinderMode
        {
            get
            {
                foreach (var item in templates)
                {
                    if (item.IsTeachRequired == true)
                    {
                        this.oOperationMode = 1;
                        this.Result.Results.Clear();
                        break;
                    }
                }

                return (FOperationMode)this.oOperationMode;
            }
            set
            {
                this.oOperationMode = (int)value;
                switch (value)
                {
                    case FOperationMode.FIND:
                        foreach (var item in templates)
                        {
                            item.IsTrainAllowed = false;
                        }
                        break;
                    case FOperationMode.TRAIN:
                        foreach (var item in templates)
                        {
                            item.IsTrainAllowed = true;
                        }
                        this.Result.Results.Clear();
                        break;
                    default:
                        this.oOperationMode = 0;
                        break;
                }
            }
        }
        #endregion

        #region 4. Inspection Settings
        /// <summary>
        /// Stored in iIns[oInsType] and read by InspectionTest as a plain integer.
        /// </summary>
        [Description("Inspect Type")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public Finder.FInspectType InspectType
        {
            get
            {
                return (Finder.FInspectType)this.iIns[(int)iInspect.oInsType];
            }

            set
            {
                this.iIns[(int)iInspect.oInsType] = (int)value;
            }
        }

        [Description("Inspect Label")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get
            {
                return (InspectLabelType)this.iIns[(int)iInspect.oInsLabelType];
            }

            set
            {
                this.iIns[(int)iInspect.oInsLabelType] = (int)value;
            }
        }

        /// <summary>
        /// Returns N/A when no inspection type is set. Otherwise it returns Pass when the last
        /// inspected status is 0, and Fail for any other status, such as the -1 that InspectionTest
        /// sets.
        /// </summary>
        [Description("Inspect Status")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                if (this.iIns[(int)iInspect.oInsType] == (int)InspectionModes.NONE)
                    return "N/A";
                else
                {
                    if (this.iIns[(int)iInspect.oInsStt] == (int)InspectionModes.NONE)
                        return "Pass";
                    else
                        return "Fail";
                }
            }
        }

        /// <summary>
        /// Formats the last measured value with the current culture.
        /// </summary>
        [Description("Inspect Actual Result")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectActual
        {
            get
            {
                return sIns[(int)sInspect.oInsActual].ToString();
            }
        }
        #endregion

        #region 5. Results Tab
        /// <summary>
        /// Selecting a result also copies its inspection status into iIns and refreshes the actual
        /// value from the selected angle, object ID or score, so InspectPassed and InspectActual
        /// follow the selection. NONE leaves the last actual value in place.
        /// </summary>
        [SerializationVisibility(false)]
        [Description("Select Result")]
        [Category("5. Results Settings"), DefaultValue(0)]
        public int ResultSelect
        {
            get { return this.Result.ResultSelect; }
            set
            {
                this.Result.ResultSelect = value;
                this.iIns[(int)iInspect.oInsStt] = this.Result.ResultInspectStatus;
                switch (this.InspectType)
                {
                    case FInspectType.RESULT_ANGLE:
                        this.sIns[(int)sInspect.oInsActual] = this.ResultAngle;
                        break;
                    case FInspectType.RESULT_ID:
                        this.sIns[(int)sInspect.oInsActual] = this.Result.ObjectID;
                        break;
                    case FInspectType.RESULT_SCORE:
                        this.sIns[(int)sInspect.oInsActual] = this.ResultScore;
                        break;
                }
            }
        }

        #region 6. Results
        /// <summary>
        /// Like the other result values, this reads the selected result's ResultsData at its
        /// ResultIndex position.
        /// </summary>
        [Description("Amount of time the last execution took.")]
        [Category("6. Results"), DefaultValue(0)]
        public float ResultRecognitionTime
        {
            get
            {
                return this.Result.ResultsData[(int)ResultIndex.iResultRecTime];
            }
        }

        [Description("For repeat Finders this is the finder index that was used to locate the object.")]
        [Category("6. Results"), DefaultValue(0)]
        public int ResultObjectID
        {
            // The object number is stored as a float in sData[4], and rounding turns 2.9999 into
            // 3.
            get
            {
                return (int)Math.Round(Result.ResultsData[(int)ResultIndex.iResultObjectID]);
            }
        }

        [Description("X position of selected result")]
        [Category("6. Results"), DefaultValue(0)]
        public float ResultXPos
        {
            get
            {
                return this.Result.ResultXPos;
            }
        }
        [Description("Y position of selected result")]
        [Category("6. Results"), DefaultValue(0)]

        public float ResultYPos
        {
            get
            {
                return this.Result.ResultYPos;
            }
        }
        [Description("Angle of selected result")]
        [Category("6. Results"), DefaultValue(0)]

        public float ResultAngle
        {
            get
            {
                return this.Result.ResultAngle;
            }
        }
        [Description("Number of results available")]
        [Category("6. Results"), DefaultValue(0)]
        public int ResultCount
        {
            get
            {
                return this.Result.ResultCount;
            }
        }

        [Browsable(false)]
        [Description("Result Status")]
        [Category("6. Results"), DefaultValue(0)]
        [ReadOnly(true)]
        public int ResultSelectStatus
        {
            get
            {
                return this.Result.ResultErrorCode;
            }
        }
        /// <summary>
        /// With results present, the selected code is shown by name: VpResultNotFound as itself,
        /// and anything else cast to the engine's ResultFlags. With no results, the engine's
        /// current low 16 flag bits are shown as a number.
        /// </summary>
        [Description("Object Error Code")]
        [Category("6. Results"), DefaultValue(0)]
        public string ResultErrorCode
        {
            get
            {
                if (Result.ResultCount.ConvertToBoolean())
                {
                    if (this.Result.ResultErrorCode == unchecked((int)ErrorCodes.VpResultNotFound)) // result not found
                    {
                        return ErrorCodes.VpResultNotFound.ToString();
                    }
                    else
                    {
                        return ((ObmeRel.Finder.ResultFlags)this.Result.ResultErrorCode).ToString();
                    }
                }
                else
                {
                    return StringUtils.ToString((int)(this.FinderField.iResultFlags) & 0xFFFF);
                }
            }
        }

        [Description("Result Score")]
        [Category("6. Results"), DefaultValue(0)]
        [ReadOnly(true)]
        public float ResultScore
        {
            get
            {
                return this.Result.ResultsData[(int)ResultIndex.iResultScore];
            }
        }

        [Description("Result Scale X")]
        [Category("6. Results"), DefaultValue(0)]
        [ReadOnly(true)]
        public float ResultScaleX
        {
            get
            {
                return this.Result.ResultsData[(int)ResultIndex.iResultScaleX];
            }
        }

        [Description("Result Scale Y")]
        [Category("6. Results"), DefaultValue(0)]
        [ReadOnly(true)]
        public float ResultScaleY
        {
            get
            {
                return this.Result.ResultsData[(int)ResultIndex.iResultScaleY];
            }
        }
        #endregion
        #endregion
        #region Utility Methods
        /// <summary>
        /// Replaces one engine-side template without touching templates. TemplateIndex must lie
        /// within pvTemplates. Returns 0.
        /// </summary>
        public int SetTemplate(ObmeRel.FTemplate TemplateObject, int TemplateIndex)
        {
            this.pvTemplates[TemplateIndex] = TemplateObject;
            return 0;
        }

        /// <summary>
        /// Get returns a new array on each call, so changing that array does not change the tool.
        /// Set replaces the list but not pvTemplates, which InitTool, Plan or Train rebuild.
        /// </summary>
        [Browsable(false)]
        public FinderTemplate[] Templates
        {
            get
            {
                return this.templates.ToArray();
            }
            set
            {
                this.templates.Clear();
                this.templates.AddRange(value);
            }
        }

        /// <summary>
        /// Appends to both lists and sets the template count to the new array length, for example
        /// from 1 to 2.
        /// </summary>
        public void VsAddTemplate(ref FinderTemplate FTemplate)
        {
            this.templates.Add(FTemplate);
            Array.Resize(ref this.pvTemplates, this.pvTemplates.Length + 1);
            this.pvTemplates[this.pvTemplates.Length - 1] = FTemplate.VisionTemplate;
            this.iOpr[(int)iOperate.oNumOfTemplates] = this.pvTemplates.Length;
        }

        /// <summary>
        /// Removes the first template whose name matches, treating null names as empty.
        /// Array.Resize keeps the leading entries, so pvTemplates loses its last entry, and
        /// InitTool, Plan and Train rebuild it from templates in list order. With a count of 1 or
        /// less, nothing is removed and a message is logged.
        /// </summary>
        public void VsRemoveTemplate(ref FinderTemplate Template)
        {
            foreach (var t in Templates)
            {
                var temp = t;
                if ((temp.Name ?? "") == (Template.Name ?? ""))
                {
                    if (this.iOpr[(int)iOperate.oNumOfTemplates] > 1)
                    {
                        this.templates.Remove(temp);
                        this.iOpr[(int)iOperate.oNumOfTemplates]--;
                        if (this.iOpr[(int)iOperate.oNumOfTemplates] > 0)
                            Array.Resize(ref this.pvTemplates, this.iOpr[(int)iOperate.oNumOfTemplates]);
                        else
                            this.pvTemplates = new FTemplate[1];
                    }
                    else
                        this.Log("At least one template must remain in a Finder object.", false);
                    return;
                }
            }
        }


        /// <summary>
        /// Checks the object against thresholds stored in the tool.
        /// </summary>
        /// <param name="vsResult">
        /// The result of the object detection to test against thresholds.
        /// </param>
        private void InspectionTest(ref VisionResult vsResult)
        {
            try
            {
                // The actual value is reset to 0 first, so with no inspection type the result
                // records 0 and keeps its status.
                this.sIns[(int)sInspect.oInsActual] = 0;
                switch (this.iIns[(int)iInspect.oInsType])
                {
                    case (int)InspectionModes.RESULT_PART_ANGLE: // return theta

                        float LocalResultTheta = (float)vsResult.Theta;
                        this.sIns[(int)sInspect.oInsActual] = LocalResultTheta;
                        // A value outside either bound sets -1, and a pass leaves InspectStatus
                        // untouched. For example, with min 10 and max 20, theta 25 fails and theta
                        // 20 passes.
                        if (LocalResultTheta > this.InspectMax | LocalResultTheta < this.InspectMin)
                        {
                            vsResult.InspectStatus = -1;
                        }
                        break;
                    // Matched by the integer 3 from FInspectType. The value tested is the result's
                    // ObjectID, which Doit sets to the linked result number or the template index.
                    case (int)FInspectType.RESULT_ID:
                        float LocalObjectID = vsResult.ObjectID;
                        this.sIns[(int)sInspect.oInsActual] = LocalObjectID;
                        if (LocalObjectID > this.InspectMax | LocalObjectID < this.InspectMin)
                        {
                            vsResult.InspectStatus = -1;
                        }
                        break;
                    case (int)InspectionModes.RESULT_RETURN_SCORE: // return score
                        float LocalReturnScore = vsResult.sData[(int)ResultIndex.iResultScore];
                        this.sIns[(int)sInspect.oInsActual] = LocalReturnScore;
                        if (LocalReturnScore > this.InspectMax | LocalReturnScore < this.InspectMin)
                        {
                            vsResult.InspectStatus = -1;
                        }
                        break;
                }

                // Copies the status and actual value into the tool, so InspectPassed and
                // InspectActual show the most recently inspected result.
                this.iIns[(int)iInspect.oInsStt] = vsResult.InspectStatus;
                vsResult.InspectActual = this.sIns[(int)sInspect.oInsActual];
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }
        #endregion

        #region Custom Serialization

        /// <summary>
        /// Writes the settings under fixed keys, then TemplateCount and each template under the
        /// prefixes Template0_, Template1_ and so on. Load reads the same keys, so the two lists
        /// must change together.
        /// </summary>
        public void Save(VisionToolSerializationEntry entry)
        {
            entry.AddProperty("Name", Name);
            entry.AddProperty("CameraNumber", CameraNumber);
            entry.AddProperty("Width", Width);
            entry.AddProperty("Height", Height);
            entry.AddProperty("Angle", Angle);
            entry.AddProperty("XPos", XPos);
            entry.AddProperty("YPos", YPos);
            entry.AddProperty("TrainingWidth", TrainingWidth);
            entry.AddProperty("TrainingHeight", TrainingHeight);
            entry.AddProperty("TrainingAngle", TrainingAngle);
            entry.AddProperty("TrainingXPos", TrainingXPos);
            entry.AddProperty("TrainingYPos", TrainingYPos);
            entry.AddProperty("OffsetX", OffsetX);
            entry.AddProperty("OffsetY", OffsetY);
            entry.AddProperty("OffsetAngle", OffsetAngle);
            entry.AddProperty("ShowResults", ShowResults);
            entry.AddProperty("MaxResults", MaxResults);
            entry.AddProperty("InspectMin", InspectMin);
            entry.AddProperty("InspectMax", InspectMax);
            entry.AddProperty("RelativeToolName", RelativeToolName);
            entry.AddProperty("PercentageClipped", PercentageClipped);
            entry.AddProperty("MaxRecognitionTime", MaxRecognitionTime);
            entry.AddProperty("MaxFinds", MaxFinds);
            entry.AddProperty("MinResultScore", MinResultScore);
            entry.AddProperty("ResultDisplayColor", ResultDisplayColor);
            entry.AddProperty("ResultDisplayScale", ResultDisplayScale);
            entry.AddProperty("InspectType", InspectType);
            entry.AddProperty("InspectLabel", InspectLabel);
            // Templates builds a new array on each access. The saved order is the list order,
            // which Load restores through VsAddTemplate.
            entry.AddProperty("TemplateCount", this.Templates.Length);
            for (int i = 0; i < this.Templates.Length; i++)
            {
                string preFix = "Template" + i.ToString(CultureInfo.InvariantCulture) + "_";
                this.Templates[i].Save(entry, preFix);
            }
        }

        /// <summary>
        /// Assigns values through the property setters, so their rules apply: MaxFinds 0 becomes
        /// -1, a nonpositive MaxRecognitionTime becomes 10000, and MinResultScore is clamped.
        /// RelativeToolName resolves the link by name at this point, and an unresolved name leaves
        /// the tool unlinked. Load does not build the engine, so InitTool is needed afterwards.
        /// </summary>
        public void Load(VisionToolSerializationEntry entry)
        {
            Name = entry.GetPropertyValue<string>("Name");
            CameraNumber = entry.GetPropertyValue<int>("CameraNumber");
            Width = entry.GetPropertyValue<float>("Width");
            Height = entry.GetPropertyValue<float>("Height");
            Angle = entry.GetPropertyValue<float>("Angle");
            XPos = entry.GetPropertyValue<float>("XPos");
            YPos = entry.GetPropertyValue<float>("YPos");
            TrainingWidth = entry.GetPropertyValue<float>("TrainingWidth");
            TrainingHeight = entry.GetPropertyValue<float>("TrainingHeight");
            TrainingAngle = entry.GetPropertyValue<float>("TrainingAngle");
            TrainingXPos = entry.GetPropertyValue<float>("TrainingXPos");
            TrainingYPos = entry.GetPropertyValue<float>("TrainingYPos");
            OffsetX = entry.GetPropertyValue<float>("OffsetX");
            OffsetY = entry.GetPropertyValue<float>("OffsetY");
            OffsetAngle = entry.GetPropertyValue<float>("OffsetAngle");
            ShowResults = entry.GetPropertyValue<VsResultType>("ShowResults");
            MaxResults = entry.GetPropertyValue<int>("MaxResults");
            InspectMin = entry.GetPropertyValue<float>("InspectMin");
            InspectMax = entry.GetPropertyValue<float>("InspectMax");
            RelativeToolName = entry.GetPropertyValue<string>("RelativeToolName");
            PercentageClipped = entry.GetPropertyValue<int>("PercentageClipped");
            MaxRecognitionTime = entry.GetPropertyValue<float>("MaxRecognitionTime");
            MaxFinds = entry.GetPropertyValue<int>("MaxFinds");
            MinResultScore = entry.GetPropertyValue<double>("MinResultScore");
            ResultDisplayColor = entry.GetPropertyValue<ResultColor>("ResultDisplayColor");
            ResultDisplayScale = entry.GetPropertyValue<double>("ResultDisplayScale");
            InspectType = entry.GetPropertyValue<FInspectType>("InspectType");
            InspectLabel = entry.GetPropertyValue<InspectLabelType>("InspectLabel");

            // Existing templates are disposed and pvTemplates is emptied, so VsAddTemplate can
            // rebuild both in saved order and leave the template count equal to the number loaded.
            foreach (var t in this.templates)
                t.Dispose();

            this.templates.Clear();
            Array.Resize(ref this.pvTemplates, 0);
            var templateCount = entry.GetPropertyValue<int>("TemplateCount");
            for (int i = 0; i < templateCount; i += 1)
            {
                string preFix = "Template" + i.ToString(CultureInfo.InvariantCulture) + "_";
                FinderTemplate template = new FinderTemplate();
                template.InitializeHandles(VisionSystem, LogService, CameraNumber);
                template.Load(entry, preFix);
                // Each template is loaded and initialised before it is added, so its
                // VisionTemplate is set up when it is copied into pvTemplates.
                template.InitTool();
                this.VsAddTemplate(ref template);
            }
        }
        #endregion
    }
}
