/*
 * Finds one edge point inside a rectangular region for each location the tool is asked to run at,
 * and records it as a VisionResult. Doit gets parallel arrays of locations from
 * GetLocationsToExecute, passing the relative tool, and calls DoItInternal once per location. Each
 * call clamps the region to the camera and extracts a grayscale patch, rotated when the angle is
 * non-zero. It then runs Canny edge detection, collects the outer contours, keeps the contour
 * point with the smallest X, maps it back to image coordinates and appends it to Result.Results.
 * IsComplete stays set after a run, so later Doit calls do nothing until ClearLinks resets it.
 */
namespace ObmeRel.Tools.Wrappers
{
    using global::System;
    using global::System.Collections;
    using global::System.ComponentModel;
    using global::System.Drawing;
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Util;
    using Ralvenia.Common.Core.Logging;
    using Ralvenia.Common.Core.Util;
    using ObmeRel.Camera;
    using ObmeRel.System;

    [Serializable]
    public class PointFinder : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        /// <summary>
        /// Each value is an index into iOpr, and the enum hides an inherited member of the same
        /// name. Only slots 4, 6, 7 and 8 are read or written in this class; the other slots of the
        /// 11-element array stay zero.
        /// </summary>
        public new enum iOperate
        {
            oThreshold = 4,
            oShowResults = 6,
            oMaxResults = 7,
            oResultOnNotFound = 8
        }

        private bool oIsComplete;
        private ResultObject oResult = new ResultObject();
        private IVisionTool relativeVisionTool;
        /// <summary>
        /// Backing store for Threshold, ShowResults, MaxResults and ResultOnNotFound, indexed by
        /// iOperate. Field initializers run before the constructor body, so the array already
        /// exists when the constructor writes ShowResults.
        /// </summary>
        private int[] iOpr = new int[11];

        /// <summary>
        /// ShowResults is set to POINT here by writing iOpr[6], so a new tool starts with that
        /// value rather than the NONE named in the property's DefaultValue attribute.
        /// </summary>
        public PointFinder()
        {
            this.ImageBufferAccessType = ImageBufferType.Mat;
            this.ToolShape = Shape.Rectangle;
            this.ResultType = VsResultType.FRAME;
            this.ResultDisplayScale = 1d;
            this.ShowResults = VsResultType.POINT;
        }

        /// <summary>
        /// Doit sets this after processing every location and returns at once while it is set.
        /// ClearLinks is the only method here that clears it.
        /// </summary>
        [Browsable(false), Description("Vision tool has been executed"), Category("Status"),
         DefaultValue(0)]
        public bool IsComplete
        {
            get
            {
                return this.oIsComplete;
            }

            set
            {
                this.oIsComplete = value;
            }
        }

        [Browsable(false)]
        public ResultObject Result
        {
            get
            {
                return this.oResult;
            }

            set
            {
                this.oResult = value;
            }
        }

        [Description("Width of Tool"), Category("2. Region Of Interest"), DefaultValue(fZERO)]
        public float Width { get; set; }

        [Description("Height of Tool"), Category("2. Region Of Interest"), DefaultValue(fZERO)]
        public float Height { get; set; }

        /// <summary>
        /// Stored in iOpr[4]. Doit passes it to Canny as both the low and the high hysteresis
        /// threshold.
        /// </summary>
        [Description("Threshold Value (0-255)"), Category("3. Operation"), DefaultValue(128)]
        public int Threshold
        {
            get
            {
                return this.iOpr[(int)iOperate.oThreshold];
            }

            set
            {
                this.iOpr[(int)iOperate.oThreshold] = value;
            }
        }

        [Browsable(false), Description("Inspect Min Value"), Category("4. Inspection Settings"),
         DefaultValue(fZERO)]
        public float InspectMin { get; set; }

        [Browsable(false), Description("Inspect Max Value"), Category("4. Inspection Settings"),
         DefaultValue(fZERO)]
        public float InspectMax { get; set; }

        [Description("Show Result Graphics"), Category("5. Results Settings"), DefaultValue(VsResultType.NONE)]
        public VsResultType ShowResults
        {
            get
            {
                return (VsResultType)this.iOpr[(int)iOperate.oShowResults];
            }

            set
            {
                this.iOpr[(int)iOperate.oShowResults] = (int)value;
            }
        }

        [Browsable(true), Description("The color to use when rendering the result markers"),
         Category("5. Results Settings"), DefaultValue(ResultColor.None)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true), Description("The scale for the size of the result"), Category("5. Results Settings"),
         DefaultValue(0.0d)]
        public double ResultDisplayScale { get; set; }

        [Description("X offset applied to result"), Category("5. Results Settings"),
         DefaultValue(fZERO)]
        public float OffsetX { get; set; }

        [Description("Y offset applied to result"), Category("5. Results Settings"),
         DefaultValue(fZERO)]
        public float OffsetY { get; set; }

        [Description("Angle offset applied to result"), Category("5. Results Settings"),
         DefaultValue(fZERO)]
        public float OffsetAngle { get; set; }

        [Browsable(false), Description("Maximum number of requested results"),
         Category("5. Results Settings"), DefaultValue(iZERO)]
        public int MaxResults
        {
            get
            {
                return this.iOpr[(int)iOperate.oMaxResults];
            }

            set
            {
                this.iOpr[(int)iOperate.oMaxResults] = value;
            }
        }

        /// <summary>
        /// Reads iOpr[8] through NumberUtils.ConvertToBoolean. There is no setter, and DoItInternal
        /// never consults this value.
        /// </summary>
        [Browsable(true), Description("Output result if not found"), Category("5. Results Settings"),
         DefaultValue(iZERO)]
        public bool ResultOnNotFound
        {
            get
            {
                return NumberUtils.ConvertToBoolean(this.iOpr[(int)iOperate.oResultOnNotFound]);
            }
        }

        /// <summary>
        /// Builds a new list on every call holding zero or one tool, so changes to the returned
        /// list never alter the stored link.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList arrayList = new ArrayList();
                if (this.relativeVisionTool != null)
                {
                    arrayList.Add(this.relativeVisionTool);
                }

                return arrayList;
            }
        }

        /// <summary>
        /// Only the tool reference is stored. The setter resolves the name through GetRelativeTool,
        /// and the getter turns the reference back into a name.
        /// </summary>
        [Category("3. Operation"), DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(this.relativeVisionTool);
            }
            set
            {
                this.relativeVisionTool = GetRelativeTool(value);
            }
        }

        /// <summary>
        /// Runs the tool once per location and always returns iZERO. Errors from the helpers
        /// propagate as exceptions rather than as return codes.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (this.IsComplete)
            {
                return iZERO;
            }

            // Results are cleared before the self-reference check. A tool linked to itself
            // therefore ends with an empty list, and because IsComplete is not set on that path,
            // it is retried on the next call.
            this.Result.Results.Clear();

            if (this.relativeVisionTool == this)
            {
                return iZERO;
            }

            double[] xpos;
            double[] ypos;
            double[] angle;
            int[] affliatedIds;
            int[] resultIndicies;
            bool isRelative;

            // Fills five parallel arrays plus a relative flag. The loop below indexes all five
            // arrays with the length of xpos, so they are expected to be the same length.
            this.GetLocationsToExecute(
                oMode,
                isRemote,
                this.relativeVisionTool,
                out xpos,
                out ypos,
                out angle,
                out affliatedIds,
                out resultIndicies,
                out isRelative);


            // A location whose region fails the bounds check, or whose patch yields no contours,
            // adds nothing. Results can therefore hold fewer entries than there were locations.
            for (int i = iZERO; i < xpos.Length; i++)
            {
                double xpos1 = xpos[i];
                double ypos1 = ypos[i];
                double angle1 = angle[i];

                int objectId = affliatedIds[i];
                int resultIndex = resultIndicies[i];

                this.DoItInternal(objectId, resultIndex, isRelative, xpos1, ypos1, angle1);
            }

            this.IsComplete = true;
            return iZERO;
        }

        /// <summary>
        /// Processes one location and adds at most one VisionResult. The isRelative argument is
        /// received but not read in this method.
        /// </summary>
        private void DoItInternal(int objectID, int resultIndex, bool isRelative, double x, double y, double angle)
        {
            Mat extractedImg = null;
            Mat edgeImage = null;

            try
            {
                double roiCenterX = x;
                double roiCenterY = y;
                double roiWidth = this.Width;
                double roiHeight = this.Height;

                // The bounds helper may adjust the centre and size through ref. When it returns
                // false, nothing is extracted and no result is added.
                if (VisionToolUtils.CheckRectangularRoiBounds(
                    this.HardwareCamera,
                    ref roiCenterX,
                    ref roiCenterY,
                    angle,
                    ref roiWidth,
                    ref roiHeight))
                {
                    double extractImageX;
                    double extractImageY;

                    // The exact comparison means only an angle equal to ZeroAngle takes the
                    // unrotated extraction; any other angle, however small, goes through the
                    // rotated one. Both extractions return the patch origin in extractImageX and
                    // extractImageY, which the back-mapping needs.
                    if (angle == ZeroAngle)
                    {
                        extractedImg = this.CameraImage.ExtractGrayscaleMatImage(
                            roiCenterX, roiCenterY, roiWidth, roiHeight,
                            out extractImageX, out extractImageY);
                    }
                    else
                    {
                        extractedImg = this.CameraImage.ExtractRotatedGrayscaleMatImage(
                            roiCenterX, roiCenterY, roiWidth, roiHeight,
                            angle,
                            out extractImageX, out extractImageY);
                    }

                    edgeImage = new Mat();

                    // With an aperture of 3, the L1 gradient norm, and equal low and high
                    // thresholds, there is no weak-edge band. For example, with Threshold 30, a
                    // pixel is a strong edge only when its gradient exceeds 30.
                    const bool useL2Gradient = false;
                    CvInvoke.Canny(
                        extractedImg,
                        edgeImage,
                        this.Threshold,
                        this.Threshold,
                        3,
                        useL2Gradient);

                    // External retrieval keeps outer contours only. ChainApproxSimple compresses
                    // straight runs to their end points, so pixels in the middle of a straight
                    // edge are never candidates.
                    using (VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint())
                    {
                        CvInvoke.FindContours(
                            edgeImage,
                            contours,
                            null,
                            RetrType.External,
                            ChainApproxMethod.ChainApproxSimple);

                        // When no contours are found, no result is added for this location.
                        if (contours.Size > 0)
                        {
                            // The int.MaxValue sentinel point is replaced by the first point
                            // examined, because any finite distance is below Double.MaxValue.
                            Point selectedPoint = new Point(int.MaxValue, int.MaxValue);
                            double minDistance = Double.MaxValue; // absolute value of distance (always positive)

                            for (int i = 0; i < contours.Size; i++)
                            {
                                VectorOfPoint vectorOfPoint = contours[i];
                                for (int k = 0; k < vectorOfPoint.Size; k++)
                                {
                                    Point p = vectorOfPoint[k];
                                    // The score is |X| alone, and Y is ignored, so the point with
                                    // the smallest X in the patch wins. The strict < keeps the
                                    // first one found on ties. For example, points (5,40), (3,90)
                                    // and (3,10), visited in that order, select (3,90).
                                    double distF = Math.Abs(p.X);
                                    if (distF < minDistance)
                                    {
                                        minDistance = distF;
                                        selectedPoint = p;
                                    }
                                }
                            }

                            double x2;
                            double y2;

                            // Converts the selected patch pixel back to full-image coordinates,
                            // using the patch origin and the rotation angle used for extraction.
                            VisionToolUtils.TransformMatToImageCoordinates(
                                this.CameraImage,
                                extractImageX,
                                extractImageY,
                                angle,
                                edgeImage,
                                selectedPoint.X,
                                selectedPoint.Y,
                                out x2,
                                out y2);

                            VisionResult vsResult = new VisionResult();
                            // No inspection value is measured here. sData is sized 7 even though
                            // nothing is written into it, and ObjectID and ObjectIndex carry the
                            // source location.
                            vsResult.InspectActual = 0f;
                            vsResult.ObjectID = objectID;
                            vsResult.ObjectIndex = resultIndex;
                            vsResult.Xpos = x2;
                            vsResult.Ypos = y2;
                            // Theta is the angle the region was extracted at, not an angle
                            // measured from the edge.
                            vsResult.Theta = angle;
                            vsResult.sData = new float[7];

                            this.Result.Results.Add(vsResult);
                        }
                    }
                }
            }
            finally
            {
                // Both Mats are released even when extraction, Canny or contour search throws. The
                // null-conditional calls cover a failure before either Mat was created.
                extractedImg?.Dispose();
                edgeImage?.Dispose();
            }
        }

        /// <summary>
        /// Only resets IsComplete, so the next Doit processes its locations again. The results list
        /// is left until that run clears it.
        /// </summary>
        public int ClearLinks(OperationMode Mode)
        {
            this.IsComplete = false;
            return iZERO;
        }

        /// <summary>
        /// Drops the link only when the given tool is the current relative tool; any other tool
        /// leaves it unchanged.
        /// </summary>
        public int ClearRelTool(IVisionTool vsTool)
        {
            if (vsTool == this.relativeVisionTool)
            {
                this.relativeVisionTool = null;
            }

            return iZERO;
        }

        public override void InitializeHandles(
            VisionSystem visionSystem,
            ILogService logService,
            int cameraNumber)
        {
            // The base initialisation runs first. After it, the results list is replaced, which
            // also resets the selection in ResultObject to the first entry.
            base.InitializeHandles(visionSystem, logService, cameraNumber);

            Result.Results = new ArrayList();
        }

        /// <summary>
        /// Replacing the list, rather than clearing it, also resets ResultObject's selected index
        /// to 0.
        /// </summary>
        public int InitTool()
        {
            this.Result.Results = new ArrayList();
            return iZERO;
        }

        /// <summary>
        /// Sets the display defaults, an edge threshold of 30 and a region sized from the hardware
        /// camera.
        /// </summary>
        public void InitToolProperties()
        {
            this.ResultDisplayColor = ResultColor.Gold;
            this.ResultDisplayScale = VisionToolUtils.InitializeResultScale(this.HardwareCamera);

            this.Threshold = 30;

            VisionToolUtils.InitializeRectangularRoi(this, this.HardwareCamera);
        }

        /// <summary>
        /// The clone gets the same handles and a fresh results list, then has the settings copied.
        /// It starts with no results and IsComplete false. MaxResults is not among the copied
        /// values.
        /// </summary>
        public IVisionTool Clone()
        {
            PointFinder vsTool = new PointFinder();
            vsTool.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            vsTool.InitTool();

            vsTool.Threshold = this.Threshold;

            vsTool.Name = this.Name;
            vsTool.Angle = this.Angle;
            vsTool.CameraNumber = this.CameraNumber;
            vsTool.Height = this.Height;
            vsTool.InspectMax = this.InspectMax;
            vsTool.InspectMin = this.InspectMin;
            vsTool.OffsetAngle = this.OffsetAngle;
            vsTool.OffsetX = this.OffsetX;
            vsTool.OffsetY = this.OffsetY;
            // The link is copied by name, so the clone resolves it again through GetRelativeTool.
            vsTool.RelativeToolName = this.RelativeToolName;
            vsTool.ShowResults = this.ShowResults;
            vsTool.ToolShape = this.ToolShape;
            vsTool.Width = this.Width;
            vsTool.XPos = this.XPos;
            vsTool.YPos = this.YPos;
            vsTool.ResultDisplayColor = this.ResultDisplayColor;
            vsTool.ResultDisplayScale = this.ResultDisplayScale;

            return vsTool;
        }
    }
}
