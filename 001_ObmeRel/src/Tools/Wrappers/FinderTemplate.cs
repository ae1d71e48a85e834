using Ralvenia.Common.Core.Logging;
using ObmeRel.System;
using ObmeRel.Tools.Wrappers.Serialization;
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Implements a finder tool using template matching. Best to used when the object has a very definite shape unlike a shape
    /// that would normally occur on the background. Works like the previous Matcher tool does.
    /// </summary>
    [Serializable]
    [Browsable(false)]
    public class FinderTemplate : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// AutoScoreMode to decide how to set specific value during training
        /// </summary>
        public enum AutoScoreMode
        {
            /// <summary>
            /// NO
            /// </summary>
            NO,
            /// <summary>
            /// THIS_TIME_ONLY
            /// </summary>
            THIS_TIME_ONLY,
            /// <summary>
            /// YES
            /// </summary>
            YES
        }
        
        /// <summary>
        /// The PVMode value.
        /// </summary>
        public enum PVMode
        {
            /// <summary>
            /// BackupImage
            /// </summary>
            BackupImage,
            /// <summary>
            /// RestoreImage
            /// </summary>
            RestoreImage
        }
        
        /// <summary>
        /// The bOperate value.
        /// </summary>
        public enum bOperate
        {
            /// <summary>
            /// oTeachRequired
            /// </summary>
            oTeachRequired,
            /// <summary>
            /// oPlanRequired
            /// </summary>
            oPlanRequired
        }

        /// <summary>
        /// The eAsize value.
        /// </summary>
        public enum eAsize
        {
            /// <summary>
            /// oXpos
            /// </summary>
            oXpos,
            /// <summary>
            /// oYpos
            /// </summary>
            oYpos,
            /// <summary>
            /// oWidth
            /// </summary>
            oWidth,
            /// <summary>
            /// oHeight
            /// </summary>
            oHeight,
            /// <summary>
            /// oAngle
            /// </summary>
            oAngle,
            /// <summary>
            /// oRelXpos
            /// </summary>
            oRelXpos,
            /// <summary>
            /// oRelYpos
            /// </summary>
            oRelYpos,
            /// <summary>
            /// oRelAngle
            /// </summary>
            oRelAngle,
            /// <summary>
            /// oXoffset
            /// </summary>
            oXoffset,
            /// <summary>
            /// oYoffset
            /// </summary>
            oYoffset,
            /// <summary>
            /// oAngleOffset
            /// </summary>
            oAngleOffset,
        };
        /// <summary>
        /// the iOperate value
        /// </summary>
        public enum iOperate : int
        {	
        /// <summary>
        /// oGain.
        /// </summary>
        oGain = 1, 
        /// <summary>
        /// oAccuracy.
        /// </summary>
        oAccuracy, 
        /// <summary>
        /// oResultCount.
        /// </summary>
        oResultCount, 
        /// <summary>
        /// oResultSelected.
        /// </summary>
        oResultSelected, 
        /// <summary>
        /// oResultMode.
        /// </summary>
        oResultMode, 
        /// <summary>
        /// oShowResults.
        /// </summary>
        oShowResults,
        /// <summary>
        /// oMaxResults.
        /// </summary>
        oMaxResults,	
        /// <summary>
        /// oDepth.
        /// </summary>
        oDepth, 
        /// <summary>
        /// oSpeed.
        /// </summary>
        oSpeed,			
        /// <summary>
        /// oOffset.
        /// </summary>
        oOffset,	
        /// <summary>
        /// oCorType.
        /// </summary>
        oCorType,			
        /// <summary>
        /// oInternalSpeed.
        /// </summary>
        oInternalSpeed,
        /// <summary>
        /// oAutoSetScore.
        /// </summary>
        oAutoSetScore,
        /// <summary>
        /// oAutoSetSpeed.
        /// </summary>
        oAutoSetSpeed,
        /// <summary>
        /// oAutoSetDepth.
        /// </summary>
        oAutoSetDepth
        };

        /// <summary>
        /// The sOperate value.
        /// </summary>
        public enum sOperate : int
		{
            /// <summary>
            /// Max Search Angle.
            /// </summary>
            dMaxAngle,
            /// <summary>
            /// Min Search Angle.
            /// </summary>
            dMinAngle,
            /// <summary>
            /// Hi resolution search min score.
            /// </summary>
            oHighMinScore = 3,
            /// <summary>
            /// Low resolution search min score.
            /// </summary>
            oLowMinScore,
            /// <summary>
            /// Template gain.
            /// </summary>
            oGain,
            /// <summary>
            /// Max Search Scale.
            /// </summary>
            oMaxScale,
            /// <summary>
            /// Min Search Scale.
            /// </summary>
            oMinScale
        };
		
        private ObmeRel.FTemplate FinderTemplateField; // Maintains the data regarding the finder template.

        private bool oIsComplete;

        private bool defaultTrain = false;

        private byte[,] templateMask;

        private bool oIsTrainAllowed = false; // Allow Training once setting changes have ocuured.

        private double defHiResMinScore;

        private double defLoResMinScore;

        public bool IsSelected;

        public bool IsImported;

        public bool isRetrain;

        public string ImportProjectPrefix = "";

        /// <summary>
        /// Retrieves the image handle from the camera.
        /// </summary>
        private ObmeRel.CamImage vsCameraImage
        {
            get
            {
                    return HardwareCamera.PrimaryImage.ImageHandle;
            }
        }
        private ArrayList oResults = new ArrayList();

        private float[] sSize = new float[21];
        private float[] sOpr = new float[16];
        private int[] iOpr = new int[16];
        private bool[] bOpr = new bool[3];

        /// <summary>
        /// Gets or sets the width of Tool
        /// </summary>
        /// <value>The width of Tool.</value>
        [Description("Width of Tool")]
        [Category("2. Placement / Size")]
        [DefaultValue(0)]
        public float Width
        {
            get { return (float)FinderTemplateField.tToolRect.dWidth; }
            set
            {
                // While training is not allowed, size and position edits are dropped silently and
                // no teach is requested.
                if (!IsTrainAllowed) return;  //if training is not allowed ignore this change.
                sSize[(int)eAsize.oWidth] = value;
                FinderTemplateField.tToolRect.dWidth = sSize[(int)eAsize.oWidth];
                bOpr[(int)bOperate.oTeachRequired] = true;
                setDefaultTrain();
            }
        }

        /// <summary>
        /// Gets or sets the height of Tool
        /// </summary>
        /// <value>The height of Tool.</value>
        [Description("Height of Tool")]
        [Category("2. Placement / Size")]
        [DefaultValue(0)]
        public float Height
        {
            get { return (float)FinderTemplateField.tToolRect.dHeight; }
            set
            {
                if (!IsTrainAllowed) return;  //if training is not allowed ignore this change.
                sSize[(int)eAsize.oHeight] = value;
                FinderTemplateField.tToolRect.dHeight = sSize[(int)eAsize.oHeight];
                bOpr[(int)bOperate.oTeachRequired] = true;
                setDefaultTrain();
            }
        }

        /// <summary>
        /// Gets or sets the XPos.
        /// </summary>
        /// <value>The X position.</value>
        [Description("X Position")]
        [Category("2. Placement / Size")]
        [DefaultValue(0)]
        public override float XPos
        {
            get { return (float)FinderTemplateField.tToolRect.dCenter[0]; }
            set
            {
                if (!IsTrainAllowed) return;  //if training is not allowed ignore this change.
                sSize[(int)eAsize.oXpos] = value;
                FinderTemplateField.tToolRect.dCenter[0] = sSize[(int)eAsize.oXpos];
                bOpr[(int)bOperate.oTeachRequired] = true;
                setDefaultTrain();
            }
        }

        /// <summary>
        /// Gets or sets the YPos
        /// </summary>
        /// <value>The Y position.</value>
        [Description("Y Position")]
        [Category("2. Placement / Size")]
        [DefaultValue(0)]
        public override float YPos
        {
            get { return (float)FinderTemplateField.tToolRect.dCenter[1]; }

            set
            {
                if (!IsTrainAllowed) return; 
                sSize[(int)eAsize.oYpos] = value;
                FinderTemplateField.tToolRect.dCenter[1] = sSize[(int)eAsize.oYpos];
                bOpr[(int)bOperate.oTeachRequired] = true;
                setDefaultTrain();
            }
        }
        /// <summary>
        /// Gets or sets the angle
        /// </summary>
        /// <value>The angle.</value>
        [Browsable(false)]
        [Description("Angle")]
        [Category("2. Placement / Size")]
        [DefaultValue(0)]
        [ReadOnly(true)]
        public override float Angle
        {
            get { return (float)FinderTemplateField.tToolRect.dAngle; }
            set
            {
                // Angle is not guarded by IsTrainAllowed, and it does not mark default training.
                sSize[(int)eAsize.oAngle] = value;
                FinderTemplateField.tToolRect.dAngle = sSize[(int)eAsize.oAngle];
                bOpr[(int)bOperate.oTeachRequired] = true;
            }
        }

        /// <summary>
        /// Gets or sets the InspectMin
        /// </summary>
        /// <value>The inspect minimum.</value>
        [Browsable(false)]
        [Description("Inspect Min Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMin
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the InspectMax.
        /// </summary>
        /// <value>The inspect maximum.</value>
        [Browsable(false)]
        [Description("Inspect Max Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMax
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the MaxResults
        /// </summary>
        /// <value>The Maximum results count.</value>
        [Browsable(false)]
        [Description("Maximum number of requested results")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public int MaxResults
        {
            get { return iOpr[(int)iOperate.oMaxResults]; }
            set { iOpr[(int)iOperate.oMaxResults] = value; }
        }

        /// <summary>
        /// Gets or sets the ResultSelect.
        /// </summary>
        /// <value>The result select.</value>
        [Browsable(false)]
        [Description("Result selected")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public int ResultSelect
        {
            get { return iOpr[(int)iOperate.oResultSelected]; }
            // Index 0 and values at or past the result count are ignored, so the selection keeps
            // its old value; with fewer than two results it can never change.
            set { if(value < oResults.Count & value > 0) iOpr[(int)iOperate.oResultSelected] = value; }
        }

        /// <summary>
        /// Gets the ResultSelected.
        /// </summary>
        /// <value>The ResultSelect</value>
        [Browsable(false)]
        [Description("Selected result index")]
        [Category("6. Results")]
        [DefaultValue(0)]
        public VisionResult ResultSelected
        {
            get {
                try
                {
                    // Any failed index or cast yields null rather than an exception, including
                    // when no results exist.
                    return (VisionResult)oResults[(int)iOpr[(int)iOperate.oResultSelected]];
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the ResultCount.
        /// </summary>
        /// <value>The result count.</value>
        [Browsable(false)]
        [Description("Number of results for this object")]
        [Category("6. Results")]
        [DefaultValue(0)]
        public int ResultCount { get { return oResults.Count; } }

        /// <summary>
        /// Gets the Result.
        /// </summary>
        /// <value>The result count.</value>
        [Browsable(false)]
        public ResultObject Result { get { return null; } set { } }

        /// <summary>
        /// Gets the ResultOnNotFound.
        /// </summary>
        /// <value>The result not found value.</value>
        [Browsable(false)]
        [Description("Output result if not found")]
        [Category("6. Results")]
        [DefaultValue(0)]
        public bool ResultOnNotFound
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the OffsetX
        /// </summary>
        /// <value>The offset X.</value>
        [Browsable(false)]
        [Description("X offset applied to result")]
        [Category("Settings")]
        [DefaultValue(0)]
        public float OffsetX
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the OffsetY.
        /// </summary>
        /// <value>The offset Y.</value>
        [Browsable(false)]
        [Description("Y offset applied to result")]
        [Category("Settings")]
        [DefaultValue(0)]
        public float OffsetY
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the OffsetAngle.
        /// </summary>
        /// <value>The offset angle.</value>
        [Browsable(false)]
        [Description("Angle offset applied to result")]
        [Category("Settings")]
        [DefaultValue(0)]
        public float OffsetAngle
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets or sets the ShowResults
        /// </summary>
        /// <value>The show results.</value>
        [Browsable(false)]
        [Description("Show Result Graphics")]
        [Category("Settings")]
        [DefaultValue(0)]
        public VsResultType ShowResults
        {
            get { return (VsResultType)this.iOpr[(int)iOperate.oShowResults]; }
            set { this.iOpr[(int)iOperate.oShowResults] = (int)value; }
        }

        /// <summary>
        /// Gets or sets the IsComplete.
        /// </summary>
        /// <value>The is complete marker.</value>
        [Browsable(false)]
        [Description("Vision tool has been executed")]
        [Category("Status")]
        [DefaultValue(0)]
        public bool IsComplete { get { return oIsComplete; } set { oIsComplete = value; } }

        /// <summary>
        /// Gets or sets the RelativeToolList, return empty list
        /// </summary>
        /// <value>The Relative tool list.</value>
        [Browsable(false)]
        public ArrayList RelativeToolList { get { return new ArrayList(); } }


        /// <summary>
        /// Perform the Finder template tool operation
        /// </summary>
        /// <returns></returns>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            int rslt = 0;
            // Teach rebuilds the template from the current camera image and clears the plan flag,
            // so a teach and a plan never both run in one call; plan only refreshes the two min
            // scores on the existing template.
            if (this.bOpr[(int)bOperate.oTeachRequired])
            {                
                // A retrain reuses the image already saved to the temporary folder, so the capture
                // is skipped and the flag is reset for the next teach.
                if(!isRetrain)
                    SaveImage(0); // save a copy of the original image

                isRetrain = false;

                // setup Center to Top coords
                ObmeRel.vbVsToolRect fTCenter = default(ObmeRel.vbVsToolRect);
                fTCenter.dCenter = new double[2];
                fTCenter.dCenter[0] = sSize[(int)eAsize.oXpos];
                fTCenter.dCenter[1] = sSize[(int)eAsize.oYpos];
                fTCenter.dWidth = Width;
                fTCenter.dHeight = Height;

                double[] dMinScale = new double[2];
                double[] dMaxScale = new double[2];

                dMinScale[0] = MinScale;
                dMinScale[1] = MinScale;
                dMaxScale[0] = MaxScale;
                dMaxScale[1] = MaxScale;
                // The previous template is disposed before being replaced; after this line the
                // field refers to a disposed object until the constructor returns, so a throwing
                // constructor leaves it disposed.
                this.FinderTemplateField.Dispose();
                // The angle range passed is always symmetric, -MaxAngle to +MaxAngle; MinAngle is
                // never read here. Scale is the same on both axes, e.g. MinScale 0.5 gives {0.5,
                // 0.5}.
                this.FinderTemplateField = new ObmeRel.FTemplate(vsCameraImage.oCamImage,
                    fTCenter,
                    this.Depth,
                    -MaxAngle,
                    MaxAngle,
                    dMinScale,
                    dMaxScale);

                // Set value to allow for teach in camera.
                this.FinderTemplateField.iAccuracy = Accuracy;
                this.FinderTemplateField.dGainFactor = GainLimit;
                this.FinderTemplateField.iOffsetValue = OffsetLimit;
                this.FinderTemplateField.iSpeed = Speed;
                this.FinderTemplateField.dLoResMinScore = ScoreLoResMin;
                this.FinderTemplateField.dHiResMinScore = ScoreHiResMin;


                // A stored mask is reapplied only when its element count matches the freshly built
                // template's mask; a mask taught for a different tool size is dropped and the new
                // template keeps its own.
                if (templateMask != null && templateMask.Length > 0 && templateMask.Length == this.FinderTemplateField.pbMask.Length)
                    this.FinderTemplateField.pbMask = this.templateMask;

                // The template may settle on a different depth than requested, so the value it
                // reports is copied back and becomes what Depth returns and what is saved.
                iOpr[(int)iOperate.oDepth] = this.FinderTemplateField.iDepth;
                
                // The result flags of the template are returned as the tool result; zero is
                // returned when neither teach nor plan is pending.
                rslt = (int)this.FinderTemplateField.iResultFlags;

                this.Log(this.FinderTemplateField.ErrorString(),false);

                defaultTrain = false;

                this.bOpr[(int)bOperate.oPlanRequired] = false;
            }
            if (this.bOpr[(int)bOperate.oPlanRequired])
            { 
                this.FinderTemplateField.dLoResMinScore = ScoreLoResMin;
                this.FinderTemplateField.dHiResMinScore = ScoreHiResMin;
                rslt = (int)this.FinderTemplateField.iResultFlags;
            }
            return rslt;
        }

        private int SaveImage(int Index)
        {
            try
            {
                string imageFileName = GetTemplateImageFile(false);
                ObmeRel.LoadStoreImage LoadSaveFile = new ObmeRel.LoadStoreImage();
                LoadSaveFile.pcFileName = imageFileName;
                LoadSaveFile.eFileType = ObmeRel.LoadStoreImage.FileType.BMP;

                if (LoadSaveFile.SaveImageData(vsCameraImage.oCamImage) != 0)
                {
                    Log(string.Format("Failed to record image to file {0}", LoadSaveFile.pcFileName), false);
                    return -1;
                }

                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Clears the complete flag
        /// </summary>
        /// <returns></returns>
        public int ClearLinks(OperationMode mode)
        {
            this.IsComplete = false;
            if (mode != OperationMode.VsRunMode) IsSelected = false;
            return 0;
        }

        /// <summary>
		/// Clear Finder Tool's Relative Tool ID
		/// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            return 0;
        }

        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
        }

        public int InitTool()
        {
            ObmeRel.CamImage vsImage = this.vsCameraImage;

            // Array.Resize keeps existing values and only guarantees at least 16 slots for arrays
            // restored with a different length.
            Array.Resize<int>(ref iOpr, 16);
            Array.Resize<float>(ref sOpr, 16);

            double[] dMinScale = new double[2];
            double[] dMaxScale = new double[2];

            ObmeRel.vbVsToolRect fTCenter = new ObmeRel.vbVsToolRect();
            fTCenter.dCenter = new double[2];
            fTCenter.dCenter[0] = sSize[(int)eAsize.oXpos];
            fTCenter.dCenter[1] = sSize[(int)eAsize.oYpos];
            fTCenter.dWidth = sSize[(int)eAsize.oWidth];
            fTCenter.dHeight = sSize[(int)eAsize.oHeight];

            dMinScale[0] = 1;
            dMinScale[1] = 1;

            dMaxScale[0] = 1;
            dMaxScale[1] = 1;

            sOpr[(int)sOperate.dMaxAngle] = 180;
            sOpr[(int)sOperate.dMinAngle] = -180;

            // Depth is capped at 10 before building the template, matching the clamp in the Depth
            // setter; values below 1 are not raised here.
            if (iOpr[(int)iOperate.oDepth] > 10)
                iOpr[(int)iOperate.oDepth] = 10;


            try
            {
                this.FinderTemplateField?.Dispose();
                this.FinderTemplateField = new ObmeRel.FTemplate(vsImage.oCamImage, fTCenter, iOpr[(int)iOperate.oDepth],
                   sOpr[(int)sOperate.dMinAngle], sOpr[(int)sOperate.dMaxAngle], dMinScale, dMaxScale);

                this.GetDefaultTrain();

                // The stored template file is only loaded when no teach is pending; a template
                // that still needs teaching keeps the placeholder built above.
                if (!IsTeachRequired)
                {
                    string fileName = GetTemplateFile(true);
                    this.FinderTemplateField.LoadFTemplate(fileName);
                }

                // The mask is taken after any load, so it reflects the stored template and is
                // reapplied on the next teach in Doit.
                this.templateMask = this.FinderTemplateField.pbMask;

                bOpr[(int)bOperate.oPlanRequired] = true;
                iOpr[(int)iOperate.oDepth] = this.FinderTemplateField.iDepth;

                // Search bounds are read back from the template so the properties reflect the
                // loaded file rather than the ±180, scale 1 placeholders.
                sOpr[(int)sOperate.dMinAngle] = (float)this.FinderTemplateField.dMinAngle;
                sOpr[(int)sOperate.dMaxAngle] = (float)this.FinderTemplateField.dMaxAngle;
                sOpr[(int)sOperate.oMinScale] = (float)this.FinderTemplateField.dMinScale[0];
                sOpr[(int)sOperate.oMaxScale] = (float)this.FinderTemplateField.dMaxScale[0];
                this.CorType = this.FinderTemplateField.iCorrelationType;
                this.iOpr[(int)iOperate.oSpeed] = this.FinderTemplateField.iSpeed;
                this.iOpr[(int)iOperate.oOffset] = this.FinderTemplateField.iOffsetValue;
                this.iOpr[(int)iOperate.oAccuracy] = this.FinderTemplateField.iAccuracy;

                // Gain is filled only when none was stored: from the integer gain slot if it is
                // non-negative, otherwise 4, the top of the GainLimit range.
                if (this.sOpr[(int)sOperate.oGain] == 0)
                {
                    if (iOpr[(int)iOperate.oGain] >= 0)
                    {
                        this.sOpr[(int)sOperate.oGain] = this.iOpr[(int)iOperate.oGain];
                    }
                    else
                    {
                        this.sOpr[(int)sOperate.oGain] = 4;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the template is rebuilt without disposing the partly built one,
                // and the tool is marked for teach and plan with training allowed.
                Log(ex);
                // there was no stored template, when we return to pvtool then it will create a new list with partial info
                this.FinderTemplateField = new ObmeRel.FTemplate(vsImage.oCamImage, fTCenter, iOpr[(int)iOperate.oDepth],
                   sOpr[(int)sOperate.dMinAngle], sOpr[(int)sOperate.dMaxAngle], dMinScale, dMaxScale);

                bOpr[(int)bOperate.oTeachRequired] = true;
                bOpr[(int)bOperate.oPlanRequired] = true; // force new plan because search bounds changed
                this.IsTrainAllowed = true;
              }

            return 0;
        }

        /// <summary>
		/// Initialize Pattern Vision tool parameters settings
		/// Since FinderTemplate is self learning class, hence we need to notify it saince this will change the
        /// flag to force a train.
		/// </summary>
        public void InitToolProperties()
        {
            // Properties are set through setters, so each one also raises the teach flag; the flag
            // is set explicitly again at the end regardless.
            this.MaxResults = -1;
            this.iOpr[(int)iOperate.oResultCount] = 0;
            this.Accuracy = 10;
            this.ShowResults = VsResultType.NONE;
            this.Depth = 5;

            sSize[(int)eAsize.oXpos] = 10;
            sSize[(int)eAsize.oYpos] = 10;
            sSize[(int)eAsize.oWidth] = 10;
            sSize[(int)eAsize.oHeight] = 10;
            sSize[(int)eAsize.oAngle] = 0;

            double[] dMinScale = new double[2];
            double[] dMaxScale = new double[2];

            ObmeRel.vbVsToolRect c = new ObmeRel.vbVsToolRect();
            // dCenter has three elements here but two elsewhere; only the first two are filled.
            c.dCenter = new double[3];
            c.dCenter[0] = sSize[(int)eAsize.oXpos];
            c.dCenter[1] = sSize[(int)eAsize.oYpos];
            c.dWidth = sSize[(int)eAsize.oWidth];
            c.dHeight = sSize[(int)eAsize.oHeight];
            c.dAngle = sSize[(int)eAsize.oAngle];

            dMinScale[0] = 1;
            dMinScale[1] = 1;

            dMaxScale[0] = 1;
            dMaxScale[1] = 1;

            sOpr[(int)sOperate.dMaxAngle] = 180;
            sOpr[(int)sOperate.dMinAngle] = -180;

            try
            {
                FinderTemplateField = new ObmeRel.FTemplate(vsCameraImage.oCamImage, c, iOpr[(int)iOperate.oDepth],
                sOpr[(int)sOperate.dMinAngle], sOpr[(int)sOperate.dMaxAngle], dMinScale, dMaxScale);

                this.GetDefaultTrain(); // setup for teach required logic.
                this.templateMask = this.FinderTemplateField.pbMask;
            }
            catch (Exception ex)
            {
                Log(ex);
            }


            // If construction above failed, FinderTemplateField is left as it was and these lines
            // may dereference a null template.
            this.FinderTemplateField.iDepth = 5;


            this.ScoreAutoSetMin = AutoScoreMode.YES;
            this.SpeedAutoSet = AutoScoreMode.YES;
            this.DepthAutoSet = AutoScoreMode.YES;

            this.iOpr[(int)iOperate.oSpeed] = 50;
            this.GainLimit = 4;
            
            // The default scores come from the newly built template and are stored through the
            // setters, which also request a plan.
            this.ScoreHiResMin = (float) this.FinderTemplateField.dHiResMinScore;
            this.ScoreLoResMin = (float) this.FinderTemplateField.dLoResMinScore;
            this.MaxAngle = 180;
            this.MinAngle = -180;

            this.MaxScale = 1;
            this.MinScale = 1;

            // Depth is set to 5 on the template and then routed through the Depth setter so the
            // clamp to 1..10 applies.
            this.Depth = this.FinderTemplateField.iDepth;
            this.Accuracy = this.FinderTemplateField.iAccuracy;
            this.OffsetLimit = 255;
            this.CorType = this.FinderTemplateField.iCorrelationType;

            this.FinderTemplateField.tToolRect.dAngle = 0;

            this.bOpr[(int)bOperate.oTeachRequired] = true;
            this.oIsTrainAllowed = true;
        }

        /// <summary>
		/// Save Pattern Vision tool parameters settings
		/// </summary>
		/// <param name="savePath">Specify parameters setting full file path for saving, including filename.</param>
        public override int SaveTool(string savePath)
        {
            // Files are written only for a taught template; with a teach pending nothing is saved
            // and 0 is still returned.
            if (!IsTeachRequired)
            {
                string fileName = GetTemplateFile(true);
                // A non-zero return from SaveFTemplate is only logged; the method still returns 0
                // and proceeds to move the image.
                if (0 != FinderTemplateField.SaveFTemplate(fileName))
                {
                    Log("Template.SaveTool: " + FinderTemplateField.ErrorString(), false);
                }

                // Delete any existing temporary template files
                string tmpFileName = GetTemplateFile(false);
                // The temporary template file is deleted because the project copy was just
                // written.
                Ralvenia.Common.Core.Util.FileUtils.DeleteFile(tmpFileName);
                tmpFileName = GetTemplateImageFile(false);
                // The temporary image from the last teach replaces the project image; the old
                // project image is deleted first because File.Move fails when the destination
                // exists.
                if (File.Exists(tmpFileName))
                {
                    string templateImageFileName = GetTemplateImageFile(true);
                    Ralvenia.Common.Core.Util.FileUtils.DeleteFile(templateImageFileName);
                    File.Move(tmpFileName, templateImageFileName);
                }


            }
            
            return 0;
        }

        /// <summary>
        /// disposes
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only the template is released; the disposing flag is not checked and the base
            // Dispose is not called.
            this.FinderTemplateField?.Dispose();
        }

        /// <summary>
        /// Implements the tool cloning
        /// </summary>
        /// <returns></returns>
        public IVisionTool Clone()
        {
            return null;
        }

        /// <summary>
        /// Gets or sets the ScoreHiResMin.
        /// </summary>
        /// <value>The score hi resolution minimum.</value>
        [Description("Template high resolution search maximum score.")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public float ScoreHiResMin
        { 
            get 
            { 
                return sOpr[(int) sOperate.oHighMinScore]; 
            } 
            set 
            { 
                sOpr[(int) sOperate.oHighMinScore] = value; 
                bOpr[(int) bOperate.oPlanRequired] = true; 
            } 
        }

        /// <summary>
        /// Gets or sets the ScoreLoResMin.
        /// </summary>
        /// <value>The score low resolution minimum.</value>
        [Description("Template low resolution search minimum score.")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public float ScoreLoResMin 
        { 
           get 
           { 
                return sOpr[(int)sOperate.oLowMinScore]; 
            } 
           set 
           {
                sOpr[(int)sOperate.oLowMinScore] = value; 
                bOpr[(int) bOperate.oPlanRequired] = true; 
           } 
        }

        /// <summary>
        /// Gets or sets the ScoreAutoSetMin.
        /// </summary>
        /// <value>The score automatic set minimum.</value>
        [Description("If 'TRUE' will automatically adjust the min score values during training.  Otherwise these values will not change between training.")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public AutoScoreMode ScoreAutoSetMin 
        { 
            get 
            { 
                return (AutoScoreMode)this.iOpr[(int)iOperate.oAutoSetScore]; 
            } 
            set 
            { 
                this.iOpr[(int)iOperate.oAutoSetScore] = (int) value; 
            }
        }

        /// <summary>
        /// Gets or sets the MinMaxAngle.
        /// </summary>
        /// <value>The minimum maximum angle.</value>
        [Description("Object Min/Max Angle (Value from 0 to 180")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public float MinMaxAngle
        {
            get { return sOpr[(int)sOperate.dMaxAngle]; }
            set 
            {
                // Input is clamped to 0..180 and mirrored, so 30 gives a search of -30..+30;
                // MinAngle follows automatically and its own setter does nothing.
                if (value < 0) value = 0;
                if (value > 180) value = 180;
                sOpr[(int)sOperate.dMaxAngle] = value;
                sOpr[(int)sOperate.dMinAngle] = -value;

                // Any angle change forces a teach and re-enables training, even when training was
                // previously disallowed.
                setDefaultTrain();

                bOpr[(int)bOperate.oTeachRequired] = true;
                oIsTrainAllowed = true;
            }
        }

        /// <summary>
        /// Gets or sets the MaxAngle.
        /// </summary>
        /// <value>The maximum angle.</value>
        [Browsable(false)]
        [Description("Object Maximum Angle")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public float MaxAngle 
        {
            get { return MinMaxAngle; }
            set { MinMaxAngle = value; }
        }

        /// <summary>
        /// Gets or sets the MinAngle.
        /// </summary>
        /// <value>The minimum angle.</value>
        [Browsable(false)]
        [Description("Object Minimum Angle")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public float MinAngle { get { return sOpr[(int)sOperate.dMinAngle]; } set { } }

        /// <summary>
        /// Gets or sets the SpeedAutoSet.
        /// </summary>
        /// <value>The speed automatic set.</value>
        [Description("If 'TRUE' will automatically adjust the Speed during training.  Otherwise these values will not change between training.")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public AutoScoreMode SpeedAutoSet 
        {
            get
            {
                return (AutoScoreMode)this.iOpr[(int)iOperate.oAutoSetSpeed];
            }
            set 
            {
                this.iOpr[(int)iOperate.oAutoSetSpeed] = (int)value; 
            }
        }

        /// <summary>
        /// Gets or sets the SpeedLimit.
        /// </summary>
        /// <value>The speed.</value>
        [Browsable(true)]
        [Description("Speed 1%-100%, 1% = max time")]
        [Category("3. Operation")]
        [DefaultValue(99)]
        public int Speed
        {
            get { return iOpr[(int)iOperate.oSpeed]; }
            set 
            {
                int i = value;
                // Speed is clamped to 1..99; each branch still marks teach required and allows
                // training, e.g. 150 stores 99.
                if (i < 1) 
                {
                    this.iOpr[(int)iOperate.oSpeed] = 1; 
                    this.bOpr[(int)bOperate.oTeachRequired] = true; 
                    oIsTrainAllowed = true; 
                    return; 
                }
                if (i > 99) 
                { 
                    this.iOpr[(int)iOperate.oSpeed] = 99; 
                    this.bOpr[(int)bOperate.oTeachRequired] = true; 
                    oIsTrainAllowed = true; 
                    return; 
                }
                iOpr[(int)iOperate.oSpeed] = value;
                bOpr[(int)bOperate.oTeachRequired] = true; 
                oIsTrainAllowed = true;
            }
        }

        /// <summary>
        /// Gets or sets the MaxScale.
        /// </summary>
        /// <value>The maximum scale.</value>
        [Description("Object Max Search Scale. (Value Range from 1 to 4")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float MaxScale
        {
            get { return sOpr[(int)sOperate.oMaxScale]; }
            set 
            {
                // MaxScale is clamped to 1..4 and MinScale to 0.01..1, so the minimum can never
                // exceed the maximum.
                if (value < 1) value = 1;
                if (value > 4) value = 4;
                sOpr[(int)sOperate.oMaxScale] = value; 
                bOpr[(int)bOperate.oTeachRequired] = true;
                oIsTrainAllowed = true;
            }
        }

        /// <summary>
        /// Gets or sets the MinScale.
        /// </summary>
        /// <value>The minimum scale.</value>
        [Description("Object Min Search Scale. (Value range from .01 to 1)")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float MinScale
        {
            get { return sOpr[(int)sOperate.oMinScale]; }
            set 
            {
                if (value < .01) value = (float).01;
                if (value > 1) value = 1;
                sOpr[(int)sOperate.oMinScale] = value; 
                bOpr[(int)bOperate.oTeachRequired] = true; 
                oIsTrainAllowed = true; 
            }
        }

        /// <summary>
        /// Gets or sets the Accuracy.
        /// </summary>
        /// <value>The accuracy.</value>
        [Browsable(true)]
        [Description("Object Accuracy")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public int Accuracy
        {
            get { return iOpr[(int)iOperate.oAccuracy]; }
            set 
            { 
                iOpr[(int)iOperate.oAccuracy] = value; 
                bOpr[(int)bOperate.oTeachRequired] = true; 
                oIsTrainAllowed = true; 
            }
        }

        /// <summary>
        /// Gets or sets the InternalSpeed.
        /// </summary>
        /// <value>The internal speed.</value>
        [Browsable(false)]
        [Description("InternalSpeed used to allow setting speed to automatic using -1")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public int InternalSpeed 
        { 
            get 
            { 
                return iOpr[(int)iOperate.oSpeed]; 
            } 
            set 
            { 
                // Zero is ignored and negative values are stored unchanged, bypassing the 1..99
                // clamp of Speed.
                if (value != 0) 
                    iOpr[(int)iOperate.oSpeed] = value; 
            } 
        }

        /// <summary>
        /// Gets or sets the OffsetLimit.
        /// </summary>
        /// <value>The offset limit.</value>
        [Browsable(true)]
        [Description("Offset Default=64")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public int OffsetLimit
        {
            get { return iOpr[(int)iOperate.oOffset]; }
            set 
            {
                // Offset is clamped to 1..255; zero and negatives become 1.
                if (value > 255) value = 255;
                if (value <= 0) value = 1;
                iOpr[(int)iOperate.oOffset] = value; 
                bOpr[(int)bOperate.oTeachRequired] = true; 
                oIsTrainAllowed = true; 
            }
        }

        /// <summary>
        /// Gets or sets the CorType.
        /// </summary>
        /// <value>The type of the cor.</value>
        [Browsable(false)]
        [Description("Correlation Type")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public ObmeRel.FTemplate.CorrelationType CorType
        {
            get { return (ObmeRel.FTemplate.CorrelationType) (int) iOpr[(int)iOperate.oCorType]; }
            set 
            { 
                // Changing correlation type only requests a plan, not a new teach.
                iOpr[(int)iOperate.oCorType] = (int) value; 
                bOpr[(int)bOperate.oPlanRequired] = true; 
            }
        }

        /// <summary>
        /// Gets or sets the Depth.
        /// </summary>
        /// <value>The depth.</value>
        [Description("Search Depth")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public int Depth
        {
            get { return iOpr[(int)iOperate.oDepth]; }
            set 
            {
                // Depth is clamped to 1..10; e.g. 0 becomes 1 and 12 becomes 10.
                if (value > 10) value = 10;
                if (value < 1) value = 1;
                setDefaultTrain();
                iOpr[(int)iOperate.oDepth] = value;
                bOpr[(int)bOperate.oTeachRequired] = true;
                oIsTrainAllowed = true; 
            }
        }

        /// <summary>
        /// Gets or sets the DepthAutoSet.
        /// </summary>
        /// <value>The depth automatic set.</value>
        [Description("If 'TRUE' will automatically adjust the Depth during training.  Otherwise these values will not change between training.")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public AutoScoreMode DepthAutoSet 
        { 
            get 
            {
                return (AutoScoreMode)this.iOpr[(int)iOperate.oAutoSetDepth];
            } 
            set 
            {
                this.iOpr[(int)iOperate.oAutoSetDepth] = (int)value; 
            }
        }

        /// <summary>
        /// Gets or sets the GainLimit.
        /// </summary>
        /// <value>The gain limit.</value>
        [Description("Template Gain Factor")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float GainLimit
        {
            get { return sOpr[(int)sOperate.oGain]; }
            set
            {
                // Gain is clamped to 1..4.
                if (value > 4) value = 4;
                if (value < 1) value = 1;
                sOpr[(int)sOperate.oGain] = value; 
                bOpr[(int)bOperate.oTeachRequired] = true; 
                oIsTrainAllowed = true; 
            }
        }

        /// <summary>
        /// Gets or sets the IsTrainAllowed.
        /// </summary>
        /// <value>The is train allowed marker.</value>
        [Browsable(false)]
        [Description("Allow Training to occure")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public bool IsTrainAllowed { get { return oIsTrainAllowed; } set { oIsTrainAllowed = value; } }

        /// <summary>
        /// Gets or sets the IsTeachRequired.
        /// </summary>
        /// <value>The is teach required marker.</value>
        [Browsable(false)]
        [Description("Is teach required")]
        [Category("4. Training")]
        [DefaultValue(0)]
        public bool IsTeachRequired { get { return bOpr[(int)bOperate.oTeachRequired]; } set { bOpr[(int)bOperate.oTeachRequired] = value; } }

        /// <summary>
        /// Gets or sets the IsPlanRequired
        /// </summary>
        /// <value>The is plan required marker.</value>
        [Browsable(false)]
        [Description("Is planning required")]
        [Category("4. Training")]
        [DefaultValue(0)]
        public bool IsPlanRequired { get { return bOpr[(int)bOperate.oPlanRequired]; } set { bOpr[(int)bOperate.oPlanRequired] = value; } }

        /// <summary>
        /// Gets or sets the Teach
        /// </summary>
        /// <value>The teach marker..</value>
        [Browsable(false)]
        [Description("True = perform Teach")]
        [Category("4. Training")]
        [DefaultValue(0)]
        public bool Teach
        {
            get { return false; }
            set
            {
                // Setting Teach to true runs Doit at once; false, or training not allowed, does
                // nothing, and reading always returns false.
                if (!IsTrainAllowed) return;  //if training is not allowed ignore this change.
                if (value) this.Doit(OperationMode.VsRunMode, ReturnMode.VsReturnAll, false);
            }
        }

        /// <summary>
        /// Gets or sets the NumFound.
        /// </summary>
        /// <value>The number found.</value>
        [Browsable(false)]
        [Description("Number Found of this template.")]
        [Category("6. Results")]
        [DefaultValue(0)]
        public int NumFound { get { return FinderTemplateField.iNumResultPoints; } }

        /// <summary>
        /// Gets or sets the VisionTemplate.
        /// </summary>
        /// <value>The vision template.</value>
        [Browsable(false)]
        public ObmeRel.FTemplate VisionTemplate
        {
            get
            {
                return FinderTemplateField;
            }
            set
            {
                FinderTemplateField = value;
            }
        }

        [Browsable(false)]
        public string ActiveTemplateImageFile
        {
            get
            {
                var fileName = GetTemplateImageFile(false);

                // The temporary image from an unsaved teach takes priority over the project copy.
                if (File.Exists(fileName))
                    return fileName;

                return GetTemplateImageFile (true);
            }
        }


        /// <summary>
        /// Implements the constructor.
        /// </summary>
        public FinderTemplate()
        {
            this.ToolShape = Shape.Rectangle;
            this.ResultType = VsResultType.NONE;
        }

        /// <summary>
        /// Required for GPL.
        /// </summary>
        /// <param name="mask"></param>
        public void GPLSetBMask(byte[,] mask)
        {
            this.templateMask = mask;
        }

        /// <summary>
        /// Required for GPL
        /// </summary>
        /// <param name="mask"></param>
        public void GPLGetBMask(ref byte[,] mask)
        {
            mask = this.templateMask;
        }

        internal void Save(VisionToolSerializationEntry entry, string key)
        {
            entry.AddProperty(key + nameof(Name), Name);
            entry.AddProperty(key + nameof(Height), Height);
            entry.AddProperty(key + nameof(Width), Width);
            entry.AddProperty(key + nameof(XPos), XPos);
            entry.AddProperty(key + nameof(YPos), YPos);
            entry.AddProperty(key + nameof(CameraNumber), CameraNumber);
            entry.AddProperty(key + nameof(MinMaxAngle), MinMaxAngle);
            entry.AddProperty(key + nameof(ScoreAutoSetMin), ScoreAutoSetMin);
            entry.AddProperty(key + nameof(ScoreHiResMin), ScoreHiResMin);
            entry.AddProperty(key + nameof(ScoreLoResMin), ScoreLoResMin);
            entry.AddProperty(key + nameof(Speed), Speed);
            entry.AddProperty(key + nameof(SpeedAutoSet), SpeedAutoSet);
            entry.AddProperty(key + nameof(Accuracy), Accuracy);
            entry.AddProperty(key + nameof(Depth), Depth);
            entry.AddProperty(key + nameof(DepthAutoSet), DepthAutoSet);
            entry.AddProperty(key + nameof(GainLimit), GainLimit);
            entry.AddProperty(key + nameof(MaxScale), MaxScale);
            entry.AddProperty(key + nameof(MinScale), MinScale);
            entry.AddProperty(key + nameof(OffsetLimit), OffsetLimit);
            entry.AddProperty(key + nameof(MaxResults), MaxResults);
            entry.AddProperty(key + nameof(CorType), CorType);
            entry.AddProperty(key + nameof(IsTeachRequired), IsTeachRequired);
            // The paths are written for reference; Load does not read them back and rebuilds them
            // from Name.
            entry.AddProperty(key + "TemplateImageFile", this.GetTemplateImageFile(true));
            entry.AddProperty(key + "TemplateFile", this.GetTemplateFile(true));
        }

        internal void Load(VisionToolSerializationEntry entry, string key)
        {
            Name = entry.GetPropertyValue<string>(key + nameof(this.Name));
            // Position and size are written straight into sSize, bypassing the setters, so the
            // IsTrainAllowed check and the teach flag are skipped; the template rectangle is not
            // updated until the next teach.
            this.sSize[(int)eAsize.oHeight] = entry.GetPropertyValue<float>(key + nameof(this.Height));
            this.sSize[(int)eAsize.oWidth] = entry.GetPropertyValue<float>(key + nameof(this.Width));
            this.sSize[(int)eAsize.oXpos] = entry.GetPropertyValue<float>(key + nameof(this.XPos));
            this.sSize[(int)eAsize.oYpos] = entry.GetPropertyValue<float>(key + nameof(this.YPos));
            this.CameraNumber = entry.GetPropertyValue<int>(key + nameof(this.CameraNumber));
            // The order matters: these setters all raise the teach flag, so IsTeachRequired must
            // be restored last to keep the saved state.
            this.MinMaxAngle = entry.GetPropertyValue<float>(key + nameof(this.MinMaxAngle));
            this.ScoreAutoSetMin = entry.GetPropertyValue<AutoScoreMode>(key + nameof(this.ScoreAutoSetMin));
            this.ScoreHiResMin = entry.GetPropertyValue<float>(key + nameof(this.ScoreHiResMin));
            this.ScoreLoResMin = entry.GetPropertyValue<float>(key + nameof(this.ScoreLoResMin));
            // Restored values pass through the setters and are re-clamped, so out-of-range saved
            // values are silently corrected.
            this.Speed = entry.GetPropertyValue<int>(key + nameof(this.Speed));
            this.SpeedAutoSet = entry.GetPropertyValue<AutoScoreMode>(key + nameof(this.SpeedAutoSet));
            this.Accuracy = entry.GetPropertyValue<int>(key + nameof(this.Accuracy));
            this.Depth = entry.GetPropertyValue<int>(key + nameof(this.Depth));
            this.DepthAutoSet = entry.GetPropertyValue<AutoScoreMode>(key + nameof(this.DepthAutoSet));
            this.GainLimit = entry.GetPropertyValue<float>(key + nameof(this.GainLimit));
            this.MaxScale = entry.GetPropertyValue<float>(key + nameof(this.MaxScale));
            this.MinScale = entry.GetPropertyValue<float>(key + nameof(this.MinScale));
            this.OffsetLimit = entry.GetPropertyValue<int>(key + nameof(this.OffsetLimit));
            this.MaxResults = entry.GetPropertyValue<int>(key + nameof(this.MaxResults));
            this.CorType = entry.GetPropertyValue<ObmeRel.FTemplate.CorrelationType>(key + nameof(this.CorType));

            IsTeachRequired = entry.GetPropertyValue<bool>(key + nameof(this.IsTeachRequired));
        }

        /// <summary>
        /// Indicates default values should be used next time currently
        /// set values are retrained
        /// </summary>
        private void setDefaultTrain()
        {
            // Only sets the flag; it is cleared again after a teach in Doit.
            this.defaultTrain = true;
        }

        /// <summary>
        /// Saves the default values where they are initialized in the
        /// tool. Retrains can then use default values if desired and 
        /// then use them.
        /// </summary>
        private void GetDefaultTrain()
        {
            // Captures the template's initial min scores so later retrains have them available.
            this.defHiResMinScore = this.FinderTemplateField.dHiResMinScore;
            this.defLoResMinScore = this.FinderTemplateField.dLoResMinScore;
        }

        /// <summary>
        /// Get the Template image file path name currently being used
        /// </summary>
        private string GetTemplateImageFile(bool projectSave)
        {
            // File names come from the lower-cased tool Name, so two tools whose names differ only
            // in case share the same files.
            return Path.Combine(GetTemplatePath(projectSave), this.Name.ToLower() + ".bmp");
        }

        /// <summary>
        /// Get the Template file path name currently being used
        /// </summary>
        private string GetTemplateFile(bool projectSave)
        {
            return Path.Combine(GetTemplatePath(projectSave), this.Name.ToLower() + ".tp");
        }

        /// <summary>
        /// Returns the path of where the template image should be stored
        /// </summary>
        /// <returns></returns>
        private string GetTemplatePath(bool projectSave)
        {
            // True selects the project directory, false the temporary directory used between a
            // teach and a project save.
            return projectSave
                ? VisionSystem.GetProjectDirectory(null)
                : VisionSystem.TemporaryDirectory;
        }
    }
}
