/*
 * Exposes the arc fitter wrapper's settings and inspection outcome as designer properties, each
 * reading or writing a fixed slot of the shared arrays sOpr, iOpr, iIns and sIns through the index
 * enums declared here. Values stored here reach the underlying fitter only when SetToolProperties
 * or InitTool copies them, except SigmaFilter, which is also written straight into the fitter. The
 * one-shot AutoSetTool and Snap properties read the fitter's last found center and radius into the
 * tool's geometry and then call Doit. Because Doit returns its cached result while IsComplete is
 * true, AutoSetTool clears IsComplete before most of its runs.
 */
using System.ComponentModel;

using Ralvenia.Common.Core.Util;
using ObmeRel.Utils;

using ObmeRel;

using UseWhichEdges = ObmeRel.ArcFitter.UseWhichEdges;

namespace ObmeRel.Tools.Wrappers
{
    public partial class ArcFitter 
    {
        /// <summary>
        /// Selects which measured value InspectionTest compares with InspectMin and InspectMax;
        /// NONE skips the comparison, and InspectPassed then reports N/A.
        /// </summary>
        public enum AFInspectType
        {
            NONE = 0,
            RESULT_RMS = 1,
            RESULT_RADIUS = 2,
            RESULT_NUM_EDGES_FOUND = 3,
            RESULT_NUM_EDGES_USED = 4
        };

        /// <summary>
        /// Indexes into the integer inspection array iIns: the inspection type, the label type and
        /// the pass/fail status written by InspectionTest.
        /// </summary>
        public enum iInspect
        {
            oInsType = 0,
            oInsLabelType = 1,
            oInsStt = 2
        };

        /// <summary>
        /// Indexes into the float inspection array sIns: the lower and upper limits and the
        /// measured value stored by InspectionTest.
        /// </summary>
        public enum sInspect
        {
            oInsMin = 0,
            oInsMax = 1,
            oInsActual = 2
        };
        
        /// <summary>
        /// Indexes into the float operation array sOpr, starting at slot 0.
        /// </summary>
        public enum sOperate
        {
            oSigmaFilter,
            oMinFilterDist,
            oSearchRadius,
            oMaxAngle,
            oMinAngle
        };

        /// <summary>
        /// Indexes into the integer operation array iOpr; numbering starts at 1, so slot 0 has no
        /// name here and the highest index is 12.
        /// </summary>
        public enum iOperate
        {
            oEdgeThresh = 1,
            oMaxEdgePoints,
            oMaxIterations,
            oUseWhichEdge,
            oBiasFilter,
            oShowResults,
            oMaxResults,
            oBrightCircle,
            oSearchType,
            oFindWhat,
            oDisplayPoints,
            oResultOnNotFound
        };

        /// <summary>
        /// Indexes into oVt; its single slot holds the relative tool.
        /// </summary>
        public enum oVisionTools
        {
            oRelTool = 0
        };


        /// <summary>
        /// When set to TRUE sets the tool values to the objects center and radius one time (Edit Mode Only).
        /// </summary>
        [Browsable(false)]
        [Description("Automatically Set Center, Radius and Range based on currently found arc (one shot operation)")]
        [Category("3. Operation"), DefaultValue(false)]
        public override bool AutoSetTool
        {
            // Always reads false, so the property works as a one-shot trigger rather than a stored
            // flag.
            get { return false; }
            set
            {
                if (value)
                {
                    // The whole refinement sequence runs twice, so the second pass starts from the
                    // center and radius left by the first.
                    for (int y = 1; y <= 2; y++)
                    {
                        // IsComplete is cleared before the fit because Doit returns the cached
                        // result without fitting while that flag is set.
                        this.FindWhat = (ObmeRel.ArcFitter.FindWhat)(int)ArcFitterFindWhat.FIND_RADIUS;
                        this.IsComplete = false;
                        Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                        // Here the search thickness equals the full found radius; the circle fits
                        // below narrow it to half the radius.
                        this.XPos = (float)arcFitter.dFoundCenter[0];
                        this.YPos = (float)arcFitter.dFoundCenter[1];
                        this.Radius = (float)arcFitter.dFoundRadius;
                        this.SearchRadiusRange = (float)arcFitter.dFoundRadius;

                        this.FindWhat = (ObmeRel.ArcFitter.FindWhat)(int)ArcFitterFindWhat.FIND_CENTER;
                        this.IsComplete = false;
                        Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                        this.XPos = (float)arcFitter.dFoundCenter[0];
                        this.YPos = (float)arcFitter.dFoundCenter[1];

                        // Three circle fits in a row, each setting the thickness to half the newly
                        // found radius; for example a found radius of 40 gives a thickness of 20
                        // for the next fit.
                        for (int x = 0; x <= 2; x++)
                        {
                            this.FindWhat = (ObmeRel.ArcFitter.FindWhat)(int)ArcFitterFindWhat.FIND_CIRCLE;
                            this.IsComplete = false;
                            Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                            this.Radius = (float)arcFitter.dFoundRadius;
                            this.SearchRadiusRange = (float)(this.Radius * .5);
                        }

                        this.FindWhat = (ObmeRel.ArcFitter.FindWhat)(int)ArcFitterFindWhat.FIND_RADIUS;
                        Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                        this.XPos = (float)arcFitter.dFoundCenter[0];
                        this.YPos = (float)arcFitter.dFoundCenter[1];
                        this.Radius = (float)arcFitter.dFoundRadius;
                        this.SearchRadiusRange = (float)(arcFitter.dFoundRadius * 0.5);
                    }
                }
                else
                    return;
            }
        }


        /// <summary>
        /// When set to TRUE sets the tool values for angularSize to the objects angular distance of being visible (Edit Mode Only).
        /// </summary>
        [Description("Angle range of arc fitter (0-360)")]
        [Category("3. Operation"), DefaultValue(360)]
        public float AngularSize
        {
            // The extent is the difference of the two stored angles; for example max 45 and min
            // -45 read back as 90.
            get { return sOpr[(int)sOperate.oMaxAngle] - sOpr[(int)sOperate.oMinAngle]; }
            // Splits the extent symmetrically around zero, and SetToolProperties later adds the
            // tool Angle: setting 90 stores max 45 and min -45, while 360 stores 180 and -180,
            // which is sent to the fitter as zero for both angles.
            set { float halfVal = value / 2f; sOpr[(int)sOperate.oMaxAngle] = halfVal; sOpr[(int)sOperate.oMinAngle] = -halfVal; }
        }


        /// <summary>
        /// Search Radius offset applied to set search radius.
        /// </summary>
        [Description("Radius range (thickness) of the tool")]
        [Category("3. Operation"), DefaultValue(false)]
        public float SearchRadiusRange
        {
            // Copied to the fitter's dSearchRadiusRange on each uncached Doit by
            // SetToolProperties.
            get { return sOpr[(int)sOperate.oSearchRadius]; }
            set { sOpr[(int)sOperate.oSearchRadius] = value; }
        }

        /// <summary>
        /// Maximum Angle Offset value for search angle.
        /// </summary>
        [Browsable(false)]
        [Description("Maximum angles defining the angular extent of the tool. For a full circle, set both to 0.")]
        [Category("3. Operation"), DefaultValue(false)]
        public float MaximumAngle
        {
            // Stored as an offset from the tool Angle; writing it directly changes AngularSize,
            // which is derived from this and MinimumAngle.
            get { return sOpr[(int)sOperate.oMaxAngle]; }
            set { sOpr[(int)sOperate.oMaxAngle] = value; }
        }
               
        /// <summary>
        /// Minimum Angle Offset value for search angle.
        /// </summary>
        [Browsable(false)]
        [Description("Minimum angles defining the angular extent of the tool. For a full circle, set both to 0.")]
        [Category("3. Operation"), DefaultValue(false)]
        public float MinimumAngle
        {
            // Offset from the tool Angle, paired with MaximumAngle to give AngularSize.
            get { return sOpr[(int)sOperate.oMinAngle]; }
            set { sOpr[(int)sOperate.oMinAngle] = value; }
        }

        /// <summary>
        /// Search Polarity, Exterior of circle is dark = TRUE.
        /// </summary>
        [Description("Search Polarity, Exterior of circle is dark = TRUE")]
        [Category("3. Operation"), DefaultValue(false)]
        public bool DarkOutside
        {
            // Stored as an integer in the oBrightCircle slot and handed to the fitter's
            // yBrightCircle as a short by SetToolProperties.
            get { return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oBrightCircle]); }
            set { iOpr[(int)iOperate.oBrightCircle] = NumberUtils.ConvertToInteger(value); }
        }

        /// <summary>
        /// FindWhat.
        /// </summary>
        [Description("What to search for")]
        [Category("3. Operation"), DefaultValue(0)]
        public ObmeRel.ArcFitter.FindWhat FindWhat
        {
            // Cast in both directions without a range check, so any integer held in the slot reads
            // back as a FindWhat value.
            get { return (ObmeRel.ArcFitter.FindWhat)iOpr[(int)iOperate.oFindWhat]; }
            set { iOpr[(int)iOperate.oFindWhat] = (int)value; }
        }

        /// <summary>
        /// Edge Threshold (Strength).
        /// </summary>
        [Description("Edge Strength")]
        [Category("3. Operation"), DefaultValue(0)]
        public int EdgeThreshold
        {
            // Narrowed with a short cast when SetToolProperties copies it to the fitter's sThresh.
            get { return iOpr[(int)iOperate.oEdgeThresh]; }
            set { iOpr[(int)iOperate.oEdgeThresh] = value; }
        }

        /// <summary>
        /// UseWhichEdge Operational Method.
        /// </summary>
        [Description("Tool operating mode")]
        [Category("3. Operation"), DefaultValue(0)]
        public UseWhichEdges UseWhichEdge
        {
            get { return (UseWhichEdges)iOpr[(int)iOperate.oUseWhichEdge]; }
            set { iOpr[(int)iOperate.oUseWhichEdge] = (int)value; }
        }

        /// <summary>
        /// Enables the selection of a defined vision tool that is used to position and/orient this vision tool.
        /// </summary>
        [Category("3. Operation"), DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            // The name is derived from the stored tool reference, not kept as a string.
            get { return GetRelativeToolName((IVisionTool) oVt[(int) oVisionTools.oRelTool]); }
            set
            {
                // The link is cleared first, so a name that resolves to no tool leaves this tool
                // unlinked instead of keeping the old link.
                oVt[(int) oVisionTools.oRelTool] = null;

                IVisionTool vsTool = GetRelativeTool(value);
                if (vsTool != null)
                {
                    // Position and angle are read before the link is stored and written back
                    // afterwards, so the values these properties reported before linking are
                    // reapplied once the relative tool is in place.
                    double bx = XPos;
                    double by = YPos;
                    double ba = Angle;

                    oVt[(int) oVisionTools.oRelTool] = vsTool;

                    XPos = (float) bx;
                    YPos = (float) by;
                    Angle = (float) ba;
                }
            }
        }


        /// <summary>
        /// When set to TRUE sets the tool values for X,YPos to the objects center point  (Edit Mode Only)
        /// </summary>
        [Browsable(false)]
        [Description("Automatically Set Center (one time operation)")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public bool SnapToCenter
        {
            // Always reads false; only setting true has an effect.
            get { return false; }
            set
            {
                if (value)
                {
                    // Copies the center found by the last fit, then calls Doit, which returns its
                    // cached result without fitting if IsComplete is still set.
                    XPos = (float)arcFitter.dFoundCenter[0];
                    YPos = (float)arcFitter.dFoundCenter[1];

                    Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                }
                else
                    return;
            }
        }

        /// <summary>
        /// When set to TRUE sets the tool values for the Radius to the objects radius (Edit Mode Only).
        /// </summary>
        [Browsable(false)]
        [Description("Automatically Set Radius (one time operation)")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public bool SnapToRadius
        {
            get { return false; }
            set
            {
                if (value)
                {
                    // Copies the radius found by the last fit; the following Doit is subject to
                    // the same IsComplete caching.
                    Radius = (float)arcFitter.dFoundRadius;

                    Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                }
                else
                    return;
            }
        }

        /// <summary>
        /// When set to TRUE sets the tool values for Search Range (Thickness) to 50% of the objects radius
        /// </summary>
        [Browsable(false)]
        [Description("Automatically Set Thickness Range (one time operation)")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public bool SnapSearchRange
        {
            get { return false; }
            set
            {
                if (value)
                {
                    // Half the last found radius; a found radius of 30 gives a thickness of 15.
                    SearchRadiusRange = (float)(arcFitter.dFoundRadius / 2);
                    Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
                }
                else
                    return;
            }
        }


        /// <summary>
        /// Tool Max edge points used to find arc member points.
        /// </summary>
        [Description("Tool Max edge points")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public int MaxEdgePoints
        {
            get { return iOpr[(int)iOperate.oMaxEdgePoints]; }
            set
            {
                // Values below 2 are ignored and the previous setting is kept, so setting 1 or 0
                // leaves the property unchanged.
                if (value >= 2)
                    iOpr[(int)iOperate.oMaxEdgePoints] = value;
            }
        }

        /// <summary>
        /// Tool Max iterations used to fit arc.
        /// </summary>
        [Description("Tool Max iterations")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public int MaxIterations
        {
            get { return iOpr[(int)iOperate.oMaxIterations]; }
            set { iOpr[(int)iOperate.oMaxIterations] = value; }
        }

        /// <summary>
        /// Tool Sigma filter used in fit arc.
        /// </summary>
        [Description("Tool Sigma filter")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public float SigmaFilter
        {
            get { return sOpr[(int)sOperate.oSigmaFilter]; }
            set
            {
                // Unlike most settings this one is also written straight into the fitter, so
                // arcFitter must already exist from InitializeHandles or the setter throws a
                // NullReferenceException.
                sOpr[(int)sOperate.oSigmaFilter] = value;
                arcFitter.dSigmaFilter = value;
            }
        }

        /// <summary>
        /// Tool Bias filter used in fit arc.
        /// </summary>
        [Description("Tool Bias filter")]
        [Category("3A. Advanced Operation"), DefaultValue(0)]
        public float MinFilterDistance
        {
            get { return sOpr[(int)sOperate.oMinFilterDist]; }
            // Not copied by SetToolProperties; InitTool passes it to the fitter's dMinFilterDist.
            set { sOpr[(int)sOperate.oMinFilterDist] = value; }
        }

        /// <summary>
        /// Inspect Type.
        /// </summary>
        [Description("Inspect Type")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public AFInspectType InspectType
        {
            get { return (AFInspectType)iIns[(int)iInspect.oInsType]; }
            set { iIns[(int)iInspect.oInsType] = (int)value; }
        }

        /// <summary>
        /// Inspection Label Type
        /// </summary>
        [Description("Inspect Label Type")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get { return (InspectLabelType)iIns[(int)iInspect.oInsLabelType]; }
            set { iIns[(int)iInspect.oInsLabelType] = (int)value; }
        }
        /// <summary>
        /// Inspect Status.
        /// </summary>
        [Description("Inspect Status")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                // With no inspection selected the status slot is ignored; otherwise only a status
                // equal to INSP_RES_PASS reads as Pass, and any other value, including the -1
                // InspectionTest sets for an out-of-range measurement, reads as Fail.
                if (iIns[(int)iInspect.oInsType] == (int)AFInspectType.NONE)
                    return "N/A";
                else
                    return ((iIns[(int)iInspect.oInsStt] == (int)InspectResultValuesType.INSP_RES_PASS) ? "Pass" : "Fail");
            }
        }

        /// <summary>
        /// Inspect Actual Value.
        /// </summary>
        [Description("Inspect Actual Result")]
        [Category("4. Inspection Settings"), DefaultValue(0)]
        public string InspectActual
        {
            // Shows the value InspectionTest last measured, which stays 0 when no inspection type
            // is selected.
            get { return Ralvenia.Common.Core.Util.StringUtils.ToString(sIns[(int)sInspect.oInsActual]); }
        }

    }
}
