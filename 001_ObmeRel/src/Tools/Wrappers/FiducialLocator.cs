/*
 * Detects square fiducial markers from a chosen predefined dictionary inside a rectangular region
 * of the camera image and reports one result per marker. Doit asks the base class for the
 * locations to run at, which are either the tool's own placement or the results of a relative
 * tool, and calls DoItInternal once for each location. DoItInternal crops a grayscale image,
 * copies the current property values into the shared detector parameters and dictionary, runs
 * marker detection, and maps each marker's center and four corners back into full image
 * coordinates. InitializeHandles must run before Doit, because it creates the dictionary and
 * detector parameters that UpdateDetectorParameters changes in place.
 */
using Emgu.CV;
using Emgu.CV.Aruco;
using Emgu.CV.Util;
using Ralvenia.Common.Core.Util;
using System;
using System.ComponentModel;
using System.Drawing;

namespace ObmeRel.Tools.Wrappers
{
    public class FiducialLocator : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// Slot 0 of each result's sData holds the decoded marker id. Slots 1 to 8 hold the four
        /// corners as X,Y pairs in detection order, 9 and 10 hold the center, and 11 and 12 hold
        /// the intensities.
        /// </summary>
        private const int specialData_Code = 0;

        public const int specialData_Corner1X = 1;
        public const int specialData_Corner1Y = 2;
        public const int specialData_Corner2X = 3;
        public const int specialData_Corner2Y = 4;
        public const int specialData_Corner3X = 5;
        public const int specialData_Corner3Y = 6;
        public const int specialData_Corner4X = 7;
        public const int specialData_Corner4Y = 8;
        public const int specialData_PixelCenterX = 9;
        public const int specialData_PixelCenterY = 10;
        public const int specialData_WhiteIntensity = 11;
        public const int specialData_BlackIntensity = 12;

        /// <summary>
        /// Detection dictionary. It is created in InitializeHandles, replaced by
        /// UpdateDetectorParameters when DictionaryConfiguration changes, and null after Dispose.
        /// </summary>
        private Dictionary dictionary;
        /// <summary>
        /// Configuration that the dictionary was last built from; comparing against it keeps the
        /// dictionary from being rebuilt on every run.
        /// </summary>
        private FiducialDictionaryConfiguration cacheDictionaryConfiguration;
        /// <summary>
        /// Shared detection settings, created in InitializeHandles and overwritten from the
        /// properties before each detection.
        /// </summary>
        private DetectorParameters detectorParameters;
        /// <summary>
        /// Tool whose results supply the locations to run at; null means the tool runs at its own
        /// position.
        /// </summary>
        private IVisionTool relativeVisionTool;
        private ResultObject oResult = new ResultObject();

        private int adaptiveThreshold;
        private int cornerRefinementWindowSize;
        private int cornerRefinementMaxIterations;
        private double cornerRefinementMinAccuracy;
        private FiducialDictionaryConfiguration dictionaryConfiguration;
        private bool calculateIntensity;

        [Description("Width of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Width
        {
            get;
            set;
        }

        [Description("Height of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Height
        {
            get;
            set;
        }

        /// <summary>
        /// The setter stores the resolved tool rather than the name, so the getter reads the name
        /// back from that tool.
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(relativeVisionTool);
            }
            set
            {
                relativeVisionTool = GetRelativeTool(value);
            }
        }

        [Category("3. Operation")]
        [Description("Constant for adaptive thresholding before finding contours.")]
        public int AdaptiveThreshold
        {
            get
            {
                return adaptiveThreshold;
            }
            set
            {
                // Clamped to 1..100; for example, 0 becomes 1 and 250 becomes 100.
                int val = Math.Max(1, value);
                val = Math.Min(val, 100);
                adaptiveThreshold = val;
            }
        }

        public FiducialCornerRefinementMethod CornerRefinement
        {
            get;
            set;
        }

        public int CornerRefinementWindowSize
        {
            get
            {
                return cornerRefinementWindowSize;
            }
            set
            {
                // The setter never stores less than 1, so after any assignment the field cannot be
                // 0. InitTool's zero checks therefore catch only a field that was never set.
                int val = Math.Max(1, value);
                cornerRefinementWindowSize = val;
            }
        }

        public int CornerRefinementMaxIterations
        {
            get
            {
                return cornerRefinementMaxIterations;
            }
            set
            {
                int val = Math.Max(1, value);
                cornerRefinementMaxIterations = val;
            }
        }

        public double CornerRefinementMinAccuracy
        {
            get
            {
                return cornerRefinementMinAccuracy;
            }
            set
            {
                // Floor of 0.001; smaller or negative values are raised to it.
                double val = Math.Max(0.001, value);
                cornerRefinementMinAccuracy = val;
            }
        }

        /// <summary>
        /// Takes effect on the next detection, when UpdateDetectorParameters compares it with the
        /// cached configuration.
        /// </summary>
        public FiducialDictionaryConfiguration DictionaryConfiguration
        {
            get
            {
                return dictionaryConfiguration;
            }
            set
            {
                dictionaryConfiguration = value;
            }
        }

        /// <summary>
        /// When false, results report 0 in both intensity slots and no warping is done.
        /// </summary>
        public bool CalculateIntensity
        {
            get
            {
                return calculateIntensity;
            }
            set
            {
                calculateIntensity = value;
            }
        }

        [Browsable(false)]
        public bool IsComplete { get; set; }

        #region IVisionTool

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
        /// Fixed at zero and assignments are discarded; InspectMax, Angle, OffsetX, OffsetY,
        /// OffsetAngle and MaxResults below behave the same way.
        /// </summary>
        [Browsable(false)]
        public float InspectMin
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float InspectMax
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Holds the relative tool when one is set and is otherwise empty; a new list is built on
        /// each read.
        /// </summary>
        [Browsable(false)]
        public global::System.Collections.ArrayList RelativeToolList
        {
            get
            {
                global::System.Collections.ArrayList listRelativeToolList = new global::System.Collections.ArrayList();
                if (relativeVisionTool != null)
                {
                    listRelativeToolList.Add(relativeVisionTool);
                }
                return listRelativeToolList;
            }
        }

        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        public VsResultType ShowResults {get;set;}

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
        public override float Angle
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float OffsetX
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float OffsetY
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float OffsetAngle
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public int MaxResults
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public bool ResultOnNotFound
        {
            get
            {
                return false;
            }
        }

        [Browsable(false)]
        public override VsResultType ResultType
        {
            get;
            protected set;
        }

        /// <summary>
        /// Requests Mat image buffers and starts with an empty result list, so Doit can clear the
        /// list without a null check.
        /// </summary>
        public FiducialLocator()
        {
            this.ImageBufferAccessType = Camera.ImageBufferType.Mat;
            this.ToolShape = Shape.None;
            this.ResultType = VsResultType.NONE;
            this.ResultDisplayScale = 1;
            this.CalculateIntensity = false;
            Result.Results = new global::System.Collections.ArrayList();
        }

        /// <summary>
        /// Runs at most once until ClearLinks resets IsComplete; later calls return 0 without
        /// touching the results. Every path returns 0.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (IsComplete)
            {
                return 0;
            }

            // The list is cleared before the self-reference check, so a tool set relative to
            // itself ends with an empty result list.
            Result.Results.Clear();

            if (relativeVisionTool == this)
            {
                return 0;
            }

            // Fills parallel arrays with one entry per location. With no locations the loop does
            // not run, and the tool still becomes complete.
            GetLocationsToExecute(oMode, isRemote, relativeVisionTool, out double[] xPos, out double[] yPos, out double[] angle, out int[] objectID, out int[] resultIndex, out bool isRelativeToOtherTool);

            for (int location = 0; location < xPos.Length; location++)
            {
                double x = xPos[location];
                double y = yPos[location];
                double a = angle[location];
                int resIndex = resultIndex[location];
                int id = objectID[location];
                DoItInternal(id, resIndex, isRelativeToOtherTool, x, y, a);
            }

            IsComplete = true;
            return 0;
        }

        /// <summary>
        /// Detects markers at one location and appends a result for each marker whose corners yield
        /// a center. The cropped Mat is disposed in finally, even when detection throws.
        /// </summary>
        private void DoItInternal(int objectID, int resultIndex, bool isRelative, double x, double y, double angle)
        {
            Mat cropped = null;
            try
            {
                double workingX = x;
                double workingY = y;
                double width = this.Width;
                double height = this.Height;
                // May shift and shrink the ROI in place to fit the camera; when it returns false,
                // this location adds no results.
                if (!VisionToolUtils.CheckRectangularRoiBounds(this.HardwareCamera, ref workingX, ref workingY, angle, ref width, ref height))
                {
                    return;
                }

                // Crops a grayscale copy of the ROI. extractOrigin gives where the crop sits in
                // the full image and is needed to map detections back.
                cropped = CameraImage.ExtractGrayscaleMatImage(workingX, workingY, width, height, out double extractOriginX, out double extractOriginY);

                // Called for every location so that property changes made between runs take
                // effect; the dictionary may be rebuilt here.
                UpdateDetectorParameters();
                using (VectorOfInt id = new VectorOfInt())
                using (VectorOfVectorOfPointF corners = new VectorOfVectorOfPointF())
                {
                    ArucoInvoke.DetectMarkers(cropped, dictionary, corners, id, detectorParameters, null); // Perform Detection

                    for (int i = 0; i < id.Size; i++)
                    {
                        int markerId = id[i];
                        var cornersI = corners[i];
                        // Both calls must succeed. GetIntensityValues returns true on each path,
                        // so only a marker without exactly four corners is skipped.
                        if (CalculateCenterPosition(cornersI, out double centerX, out double centerY) &&
                            GetIntensityValues(cropped, cornersI, out double whiteIntensity, out double blackIntensity))
                        {
                            // We have found one.
                            VisionResult xVsResult = new VisionResult();
                            // Relative runs reuse the source result's index, so several markers
                            // found at one location share it. Otherwise indices count up from 0 in
                            // the order results are added.
                            xVsResult.ObjectIndex = isRelative ? resultIndex : Result.Results.Count;
                            xVsResult.ObjectID = objectID;
                            double lastTransformedX;
                            double lastTransformedY;
                            // Maps the crop-relative center to full image coordinates, passing a
                            // rotation of 0.
                            VisionToolUtils.TransformMatToImageCoordinates(CameraImage, extractOriginX, extractOriginY, 0, cropped, centerX, centerY, out lastTransformedX, out lastTransformedY);
                            xVsResult.Xpos = lastTransformedX;
                            xVsResult.Ypos = lastTransformedY;
                            // The largest slot index among the constants is 12, so the array has
                            // 13 entries.
                            xVsResult.sData = new float[(int)Math.Max(Math.Max(Math.Max(Math.Max(specialData_WhiteIntensity, specialData_PixelCenterX), specialData_PixelCenterY), specialData_BlackIntensity), specialData_Corner4Y) + 1];
                            xVsResult.sData[specialData_Code] = markerId;
                            xVsResult.sData[specialData_PixelCenterX] = (float)lastTransformedX;
                            xVsResult.sData[specialData_PixelCenterY] = (float)lastTransformedY;
                            xVsResult.sData[specialData_WhiteIntensity] = (float)whiteIntensity;
                            xVsResult.sData[specialData_BlackIntensity] = (float)blackIntensity;
                            for (int j = 0; j < 4; j++)
                            {
                                VisionToolUtils.TransformMatToImageCoordinates(CameraImage, extractOriginX, extractOriginY, 0, cropped, cornersI[j].X, cornersI[j].Y, out lastTransformedX, out lastTransformedY);
                                // Corner j lands at slots 2j+1 and 2j+2; for example, corner 2
                                // goes to slots 5 and 6, matching the Corner constants.
                                xVsResult.sData[(j * 2) + 1] = (float)lastTransformedX;
                                xVsResult.sData[(j * 2) + 2] = (float)lastTransformedY;
                            }
                            // Theta is the direction of the edge from the first to the second
                            // detected corner, in full image coordinates.
                            xVsResult.Theta = CalculateAngle(xVsResult.sData[specialData_Corner1X], xVsResult.sData[specialData_Corner1Y], xVsResult.sData[specialData_Corner2X], xVsResult.sData[specialData_Corner2Y]);
                            Result.Results.Add(xVsResult);
                        }
                    }
                }
            }
            finally
            {
                cropped?.Dispose();
            }
        }

        /// <summary>
        /// Estimates the mean gray level of a marker's light and dark cells. It warps the marker
        /// quad to an upright square and splits the pixels at that square's mean. With
        /// CalculateIntensity off, both outputs stay 0 and no image work is done.
        /// </summary>
        private bool GetIntensityValues(Mat openCvImage, VectorOfPointF corner, out double whiteIntensity, out double blackIntensity)
        {
            whiteIntensity = 0;
            blackIntensity = 0;
            if (!CalculateIntensity)
            {
                return true;
            }
            Mat transformMatrix = null;
            Mat transformedcv = null;
            Mat maskcv = null;
            Mat hightcv = null;
            Mat lowcv = null;

            try
            {
                GetSize(corner, out int width, out int height);
                PointF[] oldCorners = new PointF[] { corner[0], corner[1], corner[2], corner[3] };
                // Corners map in order to the top-left, top-right, bottom-right and bottom-left of
                // a width-by-height square.
                PointF[] newCorners = new PointF[] { new PointF(0,0), new PointF(width-1, 0),new PointF(width-1, height-1), new PointF(0, height-1) };
                transformMatrix = CvInvoke.GetPerspectiveTransform(oldCorners, newCorners);
                transformedcv = new Mat();
                CvInvoke.WarpPerspective(openCvImage, transformedcv, transformMatrix, new Size(width,height));
                var mean = CvInvoke.Mean(transformedcv);
                // The warped square's mean gray level is the split point; for example, a patch
                // averaging 120 puts pixels above 120 into the white mask.
                double threshold = mean.V0;
                maskcv = new Mat(transformedcv.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
                maskcv.SetTo(new Emgu.CV.Structure.MCvScalar(255));
                hightcv = new Mat();
                // Binary sets pixels above the threshold to 255, and BinaryInv sets the remaining
                // pixels to 255, so every pixel falls into exactly one of the two masks.
                CvInvoke.Threshold(transformedcv, hightcv, threshold, 255, Emgu.CV.CvEnum.ThresholdType.Binary);
                CvInvoke.BitwiseAnd(maskcv, hightcv, hightcv);
                lowcv = new Mat();
                CvInvoke.Threshold(transformedcv, lowcv, threshold, 255, Emgu.CV.CvEnum.ThresholdType.BinaryInv);
                CvInvoke.BitwiseAnd(maskcv, lowcv, lowcv);
                // A masked mean averages only the pixels whose mask entry is nonzero.
                mean = CvInvoke.Mean(transformedcv, hightcv);
                whiteIntensity = mean.V0;
                mean = CvInvoke.Mean(transformedcv, lowcv);
                blackIntensity = mean.V0;
            }
            finally
            {
                // All native Mats are released here, whether or not an OpenCV call throws.
                transformMatrix?.Dispose();
                transformedcv?.Dispose();
                maskcv?.Dispose();
                hightcv?.Dispose();
                lowcv?.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Copies the tool's properties into detectorParameters and swaps the dictionary when
        /// DictionaryConfiguration differs from the cached value.
        /// </summary>
        private void UpdateDetectorParameters()
        {
            detectorParameters.AdaptiveThreshConstant = this.AdaptiveThreshold;
            // A CornerRefinement value outside the three cases leaves the previous refinement
            // method in place.
            switch (this.CornerRefinement)
            {
                case FiducialCornerRefinementMethod.None:
                    detectorParameters.CornerRefinementMethod = DetectorParameters.RefinementMethod.None;
                    break;
                case FiducialCornerRefinementMethod.SubPixel:
                    detectorParameters.CornerRefinementMethod = DetectorParameters.RefinementMethod.Subpix;
                    break;
                case FiducialCornerRefinementMethod.Contour:
                    detectorParameters.CornerRefinementMethod = DetectorParameters.RefinementMethod.Contour;
                    break;
            }
            detectorParameters.CornerRefinementWinSize = this.CornerRefinementWindowSize;
            detectorParameters.CornerRefinementMaxIterations = this.CornerRefinementMaxIterations;
            detectorParameters.CornerRefinementMinAccuracy = this.CornerRefinementMinAccuracy;
            var current = dictionaryConfiguration;
            if (cacheDictionaryConfiguration != current)
            {
                cacheDictionaryConfiguration = current;
                // The old native dictionary is released before it is replaced.
                dictionary.Dispose();
                // Fallback used for any configuration the switch does not list.
                Dictionary.PredefinedDictionaryName dname = Dictionary.PredefinedDictionaryName.Dict5X5_250;
                switch (current)
                {
                    case FiducialDictionaryConfiguration.Dict4X4_250:
                        dname = Dictionary.PredefinedDictionaryName.Dict4X4_250;
                        break;
                    case FiducialDictionaryConfiguration.Dict5X5_250:
                        dname = Dictionary.PredefinedDictionaryName.Dict5X5_250;
                        break;
                    case FiducialDictionaryConfiguration.Dict6X6_250:
                        dname = Dictionary.PredefinedDictionaryName.Dict6X6_250;
                        break;
                    case FiducialDictionaryConfiguration.Dict7X7_250:
                        dname = Dictionary.PredefinedDictionaryName.Dict7X7_250;
                        break;
                    case FiducialDictionaryConfiguration.Dict7X7_1000:
                        dname = Dictionary.PredefinedDictionaryName.Dict7X7_1000;
                        break;
                }
                dictionary = new Dictionary(dname);
            }
        }

        /// <summary>
        /// Returns the centroid of the four corners; for example, (0,0),(10,0),(10,10),(0,10) gives
        /// (5,5). Any other corner count returns false with (0,0).
        /// </summary>
        private bool CalculateCenterPosition(VectorOfPointF cornerPoints, out double x, out double y)
        {
            x = 0;
            y = 0;
            if (cornerPoints.Size != 4)
            {
                return false;
            }
            for (int i = 0; i < 4; i++)
            {
                x += cornerPoints[i].X;
                y += cornerPoints[i].Y;
            }
            x = x / 4;
            y = y / 4;
            return true;
        }

        private double CalculateAngle(double x1, double y1, double x2, double y2)
        {
            // Atan2 gives the edge's direction over the full circle; negatives are moved up, for
            // example -30 becomes 330.
            var angle = Math.Atan2(y2 - y1, x2 - x1) * (180.0 / Math.PI);
            if (angle < 0)
            {
                angle += 360;
            }
            return angle;
        }

        /// <summary>
        /// The warped square's side is the shortest distance from corner 0 to any other corner,
        /// truncated to an int. For corners (0,0),(10,0),(10,10),(0,10) the distances are 10, about
        /// 14.1 and 10, so the square is 10 by 10.
        /// </summary>
        private void GetSize(VectorOfPointF corners, out int width, out int height)
        {
            GplTransform gpl0 = new GplTransform(corners[0].X, corners[0].Y, 0);
            GplTransform gpl1 = new GplTransform(corners[1].X, corners[1].Y, 0);
            GplTransform gpl2 = new GplTransform(corners[2].X, corners[2].Y, 0);
            GplTransform gpl3 = new GplTransform(corners[3].X, corners[3].Y, 0);
            double distance01 = GplTransform.DistanceBetween(gpl0, gpl1);
            double distance02 = GplTransform.DistanceBetween(gpl0, gpl2);
            double distance03 = GplTransform.DistanceBetween(gpl0, gpl3);
            var length = Math.Min(Math.Min(distance01, distance02), distance03);
            width = (int)length;
            height = (int)length;
        }

        #endregion

        #region Unsupported Handles

        /// <summary>
        /// Resets IsComplete so that the next Doit runs detection again.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            return 0;
        }

        public int ClearRelTool(IVisionTool vsTool)
        {
            return 0;
        }

        /// <summary>
        /// Starts both the dictionary and its cache at Dict6X6_250, so the first
        /// UpdateDetectorParameters rebuilds only if the configuration changed afterwards.
        /// </summary>
        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new global::System.Collections.ArrayList();

            dictionary = new Dictionary(Dictionary.PredefinedDictionaryName.Dict6X6_250);
            cacheDictionaryConfiguration = FiducialDictionaryConfiguration.Dict6X6_250;
            DictionaryConfiguration = FiducialDictionaryConfiguration.Dict6X6_250;
            detectorParameters = DetectorParameters.GetDefault();
        }

        /// <summary>
        /// Fills in corner refinement settings that were never assigned and keeps values that were
        /// already set.
        /// </summary>
        public int InitTool()
        {
            if (CornerRefinementWindowSize == 0)
            {
                CornerRefinementWindowSize = 5;
            }
            if (CornerRefinementMaxIterations == 0)
            {
                CornerRefinementMaxIterations = 30;
            }
            if (CornerRefinementMinAccuracy == 0)
            {
                CornerRefinementMinAccuracy = 0.1;
            }
            return 0;
        }

        /// <summary>
        /// Default settings for a newly placed tool, including sub-pixel corner refinement, a
        /// threshold constant of 17 and a rectangular ROI initialized for the camera.
        /// </summary>
        public void InitToolProperties()
        {
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);
            this.AdaptiveThreshold = 17;
            this.CornerRefinement = FiducialCornerRefinementMethod.SubPixel;
            this.CornerRefinementWindowSize = 7;
            this.CornerRefinementMaxIterations = 150;
            this.CornerRefinementMinAccuracy = 0.001;
            this.ShowResults = VsResultType.POINT;
            VisionToolUtils.InitializeRectangularRoi(this, this.HardwareCamera);
        }

        protected override void InitializeToolResultsDisplay()
        {
            ToolDisplayResults = VisionToolUtils.ToBitValue(VsToolResultBitCommands.DisplayPosition);
        }

        /// <summary>
        /// Releases the native dictionary; setting it to null lets a repeat call pass the null
        /// check.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            dictionary?.Dispose();
            dictionary = null;
        }

        /// <summary>
        /// Builds a new tool with its own handles for the same vision system and camera, then
        /// copies the settings. The relative tool is copied by name and resolved again through the
        /// setter. Results and IsComplete are not copied, so the clone starts unrun.
        /// </summary>
        public IVisionTool Clone()
        {
            FiducialLocator vsTool = new FiducialLocator();
            vsTool.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            vsTool.InitTool();
            vsTool.Name = this.Name;
            vsTool.Height = this.Height;
            vsTool.Width = this.Width;
            vsTool.XPos = this.XPos;
            vsTool.YPos = this.YPos;
            vsTool.Angle = this.Angle;
            vsTool.RelativeToolName = RelativeToolName;
            vsTool.AdaptiveThreshold = AdaptiveThreshold;
            vsTool.CornerRefinementWindowSize = CornerRefinementWindowSize;
            vsTool.cornerRefinementMaxIterations = cornerRefinementMaxIterations;
            vsTool.CornerRefinementMinAccuracy = CornerRefinementMinAccuracy;
            vsTool.CornerRefinement = CornerRefinement;
            vsTool.DictionaryConfiguration = DictionaryConfiguration;
            vsTool.ResultDisplayColor = ResultDisplayColor;
            vsTool.ResultDisplayScale = ResultDisplayScale;
            vsTool.ShowResults = ShowResults;
            vsTool.CalculateIntensity = CalculateIntensity;
            return vsTool;
        }

        #endregion
    }
}
