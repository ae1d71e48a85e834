using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using Ralvenia.Common.Communication.Protocols.PVComm;
using ObmeRel.Camera;
using ObmeRel.Utils;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Vision tool that locates a fiducial to determine approximate vision results
    /// Performs a fine pass of the fiducial to correct for quantization errors
    /// </summary>
    public class ObjectFinder : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// These are indices into the nine-element sData array of each result, so they must stay
        /// between 0 and 8. InitializeToolResultsDisplay also uses them as bit positions.
        /// </summary>
        private const int specialData_TemplateNumber = 0;
        private const int specialData_ScalePercent = 1;
        private const int specialData_AspectSimilarity = 2;
        private const int specialData_HogSimilarity = 3;
        private const int specialData_CombinedSimilarity = 4;
        private const int specialData_RefinedResult = 5;
        private const int specialData_ColorSimilarity = 6;
        private const int specialData_IsOccluded = 7;
        private const int specialData_IsClear = 8;
        private const int MaxDebugFileSetCount = 10;

        private ResultObject oResult = new ResultObject();

        private IVisionTool relativeVisionTool;
        
        private List<ObjectFinderTemplateInfo> templateInformation;

        private int clearancePixels;
        private int minimumSearchAngle;
        private int maximumSearchAngle;

        private int debugFileSetIndex; // Used to determine the cycling deleting/creating of the debug features directory

        private double areaSimilarityThreshold;
        private double colorSimilarityThreshold;
        private double hogSimilarityThreshold;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectFinder"/> class.
        /// </summary>
        public ObjectFinder()
        {
            ImageBufferAccessType = ImageBufferType.Mat;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1;
            Result.Results = new ArrayList();
            ShowTemplateName = true;
            ResultFontSize = 50;
            MinimumSearchAngle = 0;
            MaximumSearchAngle = 360;
            HogSimilarityThreshold = 50;
            AreaSimilarityThreshold = 50;
            ColorSimilarityThreshold = 50;
            templateInformation = new List<ObjectFinderTemplateInfo>();
        }

        /// <summary>
        /// Gets the full path to the folder that contains the templates
        /// </summary>
        private string ObjectFinderDataFolder
        {
            get { return Path.Combine(VisionSystem.CacheDirectory, "Finder"); }
        }
        
        /// <summary>
        /// Width of search region
        /// </summary>
        [Description("Width of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Width { get; set; }

        /// <summary>
        /// Height of search region
        /// </summary>
        [Description("Height of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Height { get; set; }

        /// <summary>
        /// Gets or sets the relative tool name.
        /// </summary>
        [Browsable(false)]
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get { return GetRelativeToolName(relativeVisionTool); }
            set { relativeVisionTool = GetRelativeTool(value); }
        }

        /// <summary>
        /// Gets or sets the name of the fiducial
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("The name of the object finder model to locate")]
        public string Template1Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the fiducial
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("The name of the object finder model to locate")]
        public string Template2Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the fiducial
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("The name of the object finder model to locate")]
        public string Template3Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the fiducial
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("The name of the object finder model to locate")]
        public string Template4Name { get; set; }
        
        /// <summary>
        /// Gets or sets the maximum amount of time in milliseconds to spend searching for a template
        /// </summary>
        [Category("3. Operation")]
        [Description("The maximum amount of time to spend locating templates (in ms)")]
        public int MaxLocationTime { get; set; }

        /// <summary>
        /// Gets or sets the flag indicating whether to refine the position of the fiducial using a second pass
        /// </summary>
        [Category("3. Operation")]
        [Description("Do we refine the position of the result using a fine pass search")]
        public bool RefinePosition { get; set; }

        /// <summary>
        /// Gets or sets the minimum angle to search
        /// </summary>
        [Category("3. Operation")]
        [Description("The minimum search angle")]
        public int MinimumSearchAngle
        {
            get { return minimumSearchAngle; }
            set
            {
                minimumSearchAngle = Math.Max(0, value);
                // Each angle setter clamps against the other's current value, so the order of
                // assignment matters. If the maximum is 30 and the minimum is then set to 90, the
                // minimum is stored as 30. The constructor sets the minimum while the maximum is
                // still 0, and only then raises the maximum to 360.
                minimumSearchAngle = Math.Min(MaximumSearchAngle, minimumSearchAngle); // Set the minimum to be the max if its larger
            }
        }
        /// <summary>
        /// Gets or sets the maximum angle to search
        /// </summary>
        [Category("3. Operation")]
        [Description("The minimum search angle")]
        public int MaximumSearchAngle
        {
            get { return maximumSearchAngle; }
            set
            {
                // The maximum is raised to at least the current minimum before being capped at
                // 360. For example, with a minimum of 45, setting 10 stores 45 and setting 400
                // stores 360.
                maximumSearchAngle = Math.Max(MinimumSearchAngle, value); // Set the maximum to be the min if its smaller
                maximumSearchAngle = Math.Min(360, maximumSearchAngle);
            }
        }
        
        /// <summary>
        /// Gets or sets the number of pixels to check for clearance in a region surrounding the template
        /// Set to -1 to disable
        /// </summary>
        [Category("3. Operation")]
        [Description("The number of pixels of clearance to check for around the detected object. -1 to disable.")]
        public int ClearancePixels
        {
            get { return clearancePixels; }
            set
            {
                // Any value below -1 is stored as -1. A value of 0 is kept, but it also disables
                // the check in DoItInternal.
                clearancePixels = Math.Max(-1, value);
            }
        }
        
        /// <summary>
        /// Flag indicating if the tool is complete.
        /// </summary>
        [Browsable(false)]
        public bool IsComplete { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }

        /// <summary>
        /// Min Inspect Pointer
        /// </summary>
        [Browsable(false)]
        public float InspectMin { get { return 0.0f; } set { } }

        /// <summary>
        /// Max Inspect Pointer
        /// </summary>
        [Browsable(false)]
        public float InspectMax { get { return 0.0f; } set { } }

        /// <summary>
        /// Gets or sets the relative tool list.
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            get
            {
                ArrayList result = new ArrayList();
                if (relativeVisionTool != null)
                {
                    result.Add(relativeVisionTool);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets or sets if to show result graphics
        /// </summary>
        [Browsable(false)]
        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        public VsResultType ShowResults { get; set; }

        /// <summary>
        /// Gets or sets the result display color.
        /// </summary>
        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings")]
        [DefaultValue(ResultColor.Gold)]
        public ResultColor ResultDisplayColor { get; set; }

        /// <summary>
        /// Gets or sets the result display scale.
        /// </summary>
        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings")]
        [DefaultValue(ResultColor.Gold)]
        public double ResultDisplayScale { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show the template name in the image
        /// </summary>
        [Browsable(true)]
        [Description("Show the template name as a result in the image")]
        [Category("5. Results Settings")]
        public bool ShowTemplateName { get; set; }

        /// <summary>
        /// Gets or sets the size of the template name in the image
        /// </summary>
        [Browsable(true)]
        [Description("The font size of the template name displayed in the image")]
        [Category("5. Results Settings")]
        public int ResultFontSize { get; set; }

        /// <summary>
        /// Gets or sets the angle.
        /// </summary>
        [Browsable(false)]
        public override float Angle
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets the x offset.
        /// </summary>
        [Browsable(false)]
        public float OffsetX
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets the y offset.
        /// </summary>
        [Browsable(false)]
        public float OffsetY
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets the angle offset.
        /// </summary>
        [Browsable(false)]
        public float OffsetAngle
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets the max results.
        /// </summary>
        [Browsable(false)]
        public int MaxResults
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Gets the result on not found.
        /// </summary>
        [Browsable(false)]
        public bool ResultOnNotFound
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the type of the result.
        /// </summary>
        [Browsable(false)] // Fiducial Finder Always Follows FRAME
        public override VsResultType ResultType { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating if less similar unknown objects should also be returned with id -1
        /// </summary>
        [Browsable(true)]
        [Description("Does the tool return the position of unknown objects detected but not matched to a template")]
        [Category("3. Operation")]
        public bool ReturnUnknownObjects { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether debug images should be genrated after each run
        /// </summary>
        [Browsable(true)]
        [Description("Does the tool generate debug images in the temp folder")]
        [Category("3. Operation")]
        public bool GenerateDebugImages { get; set; }

        /// <summary>
        /// The similarity percent for the area
        /// </summary>
        [Browsable(true)]
        [Description("The similarity percent for the area")]
        [Category("3. Operation")]
        public double AreaSimilarityThreshold
        {
            get { return areaSimilarityThreshold; }
            set
            {
                // For example, 0 is stored as 1 and 150 is stored as 100.
                double clippedValue = Math.Max(1, value); // Clip to minimum value (prevent it from being zero)
                clippedValue = Math.Min(clippedValue, 100); // Clip to maximum
                areaSimilarityThreshold = clippedValue;
            }
        }

        /// <summary>
        /// Flag to ignore color
        /// </summary>
        [Browsable(true)]
        [Description("Flag to ignore color")]
        [Category("3. Operation")]
        public bool IgnoreColor { get; set; }

        /// <summary>
        /// The similiarity percent for the color
        /// </summary>
        [Browsable(true)]
        [Description("The similarity percent for the color")]
        [Category("3. Operation")]
        public double ColorSimilarityThreshold
        {
            get { return colorSimilarityThreshold; }
            set
            {
                double clippedValue = Math.Max(1, value); // Clip to minimum value (prevent it from being zero)
                clippedValue = Math.Min(clippedValue, 100); // Clip to maximum
                colorSimilarityThreshold = clippedValue;
            }
        }
        
        /// <summary>
        /// The similiarity percent for the hog
        /// </summary>
        [Browsable(true)]
        [Description("The similarity percent for the HOG match")]
        [Category("3. Operation")]
        public double HogSimilarityThreshold
        {
            get { return hogSimilarityThreshold; }
            set
            {
                double clippedValue = Math.Max(1, value); // Clip to minimum value (prevent it from being zero)
                clippedValue = Math.Min(clippedValue, 100); // Clip to maximum
                hogSimilarityThreshold = clippedValue;
            }
        }

        /// <summary>
        /// Runs the tool.
        /// </summary>
        /// <param name="oMode">The operation mode.</param>
        /// <param name="rMode">The return mode.</param>
        /// <param name="isRemote">Mode of remote.</param>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // Once the tool has run, it is not run again until ClearLinks resets the flag. The
            // results from the earlier run are kept, because they are cleared only below this
            // check.
            if (IsComplete)
            {
                return (int) ErrorCodes.PASS;
            }
            Result.Results.Clear();

            // A tool that is its own relative would feed its own results back in, so it returns
            // with its results already cleared.
            if (relativeVisionTool == this)
            {
                return (int)ErrorCodes.PASS;
            }

            if (InitializeTemplates())
            {
                // One stopwatch covers every location in this run, so MaxLocationTime is a total
                // budget for the whole execution, not a per-location limit.
                Stopwatch s = Stopwatch.StartNew();
                
                double[] xArray, yArray, angleArray;
                int[] resultArrayIndices;
                int[] objectIds;
                bool isRelative;

                GetLocationsToExecute(
                    oMode, isRemote, relativeVisionTool, 
                    out xArray, out yArray, out angleArray, out objectIds, out resultArrayIndices, out isRelative);

                // If its a relative tool and repeat multiple has triggered multiple vision executes
                // the result on the tool would already be occupied. This is fine because we don't use
                // reference translation
                for (int i = 0; i < xArray.Length; i++)
                {
                    double x = xArray[i];
                    double y = yArray[i];
                    double angle = angleArray[i];
                    int objectID = objectIds[i];
                    int resultIndex = resultArrayIndices[i];
                    try
                    {
                        DoItInternal(s, objectID, resultIndex, isRelative, x, y, angle);
                    }
                    catch (TimeoutException)
                    {
                        // A timeout stops all remaining locations. Results already added for
                        // earlier locations, and for objects finished earlier in the current
                        // location, stay in Result.Results.
                        break;
                    }
                    
                }
            }

            if (GenerateDebugImages)
            {
                // The index moves once per execution, so every location in the same run writes to
                // the same debug folder.
                IncrementToNextSampleIndex();
            }

            IsComplete = true;
            return (int)ErrorCodes.PASS;
        }

        /// <summary>
        /// Initializes the Templates
        /// </summary>
        /// <returns> Fails if the file format is invalid or they don't exist</returns>
        private bool InitializeTemplates()
        {
            // Blank names are skipped, and a name entered in two slots loads only one template.
            var definedTemplateNames = new[] {Template1Name, Template2Name, Template3Name, Template4Name}
                .Where(tn => !String.IsNullOrEmpty(tn))
                .Distinct()
                .ToArray();
            var existingTemplateNames = templateInformation.Select(ti => ti.TemplateName).ToArray();
            // Comparing by name means a template is reloaded only when its name changes. Check()
            // below is what reloads a template whose files have changed.
            var templateNamesToRemove = existingTemplateNames.Where(tn => !definedTemplateNames.Contains(tn)).ToArray();
            var templateNamesToAdd = definedTemplateNames.Where(tn => !existingTemplateNames.Contains(tn)).ToArray();

            // Clear any templates that are no longer defined
            foreach (string templateName in templateNamesToRemove)
            {
                ObjectFinderTemplateInfo t = templateInformation.FirstOrDefault(templ => templ.TemplateName == templateName);
                if (t != null)
                {
                    templateInformation.Remove(t);
                    // The template is taken out of the list before it is disposed, so nothing
                    // later in this run can use the disposed template.
                    t.Dispose();
                }
            }

            // Add any newly defined templates
            foreach (string templateName in templateNamesToAdd)
            {
                var newTemplate = new ObjectFinderTemplateInfo(ObjectFinderDataFolder, templateName,
                    ex =>
                    {
                        Log(ex);
                    });

                // New templates go after the existing ones, so the list order, and therefore the
                // first template, need not follow the Template1 to Template4 slots.
                templateInformation.Add(newTemplate);
            }

            // Load any templates if they are changed
            foreach (ObjectFinderTemplateInfo templateInfo in templateInformation)
            {
                if (!templateInfo.Check())
                {
                    // If any defined template fails to load, the whole search is skipped for this
                    // run, and Doit still returns PASS with no results.
                    return false;
                }
            }

            // Ensure there is at least one non-null template
            return templateInformation.Any();
        }

        /// <summary>
        /// Runs the tool for the specified index of the coordinate arrays.
        /// </summary>
        /// <param name="objectID">The object ID.</param>
        /// <param name="isRelative">Flag that determines if the tool is relative.</param>
        /// <param name="x">The center x.</param>
        /// <param name="y">The center y.</param>
        /// <param name="angle">The angle.</param>
        /// <param name="resultIndex">Index of where to save the results</param>
        private void DoItInternal(Stopwatch stopwatch, int objectID, int resultIndex, bool isRelative, double x, double y, double angle)
        {
            Mat colorImage = null;
            Mat resizedImage = null;
            Mat fineImage = null;
            Mat[] masks = null;
            Mat maskFine = null;
            Mat maskCombined = null;
            Mat[] masksCombined = null;

            try
            {
                // x and y are the region centre. xc is its left edge, and yc its lower edge.
                double xc = x - (Width/2.0);
                double yc = y - (Height/2.0);
                RectangleF inspectionRegion = new RectangleF((float)(xc), (float)(yc), Width, Height);

                double origin_x = HardwareCamera.Information.FrameWidth/2.0;
                double origin_y = HardwareCamera.Information.FrameHeight/2.0;
                double frameWidth = HardwareCamera.Information.FrameWidth;
                double frameHeight = HardwareCamera.Information.FrameHeight;


                double extractedOriginX, extractedOriginY;
                Stopwatch s = Stopwatch.StartNew();

                // The whole frame is extracted, centred on the frame centre. The extracted origin
                // is returned so that positions found in the image can be mapped back to camera
                // coordinates.
                colorImage = CameraImage.ExtractColorMatImage(origin_x, origin_y, frameWidth, frameHeight, out extractedOriginX, out extractedOriginY);
                s.Stop();
                // The coarse search runs on a single image resized by the first loaded template's
                // ratio. PreProcessExecutionCheck rejects template sets whose coarse ratios
                // differ, because the other templates' coordinates would not fit this image.
                ObjectFinderTemplate referenceTemplate = templateInformation.First().Template;
                resizedImage = new Mat();
                CvInvoke.Resize(colorImage, resizedImage, new Size(0, 0),
                    fx:referenceTemplate.CoarseImageReductionRatio, 
                    fy:referenceTemplate.CoarseImageReductionRatio, 
                    interpolation:Inter.Lanczos4);

                List<ObjectFinderTemplate> templates =
                    templateInformation.Select(ti => ti.Template).ToList();

                double[] greenImageArea, greenImageWidth, greenImageHeight;
                List<double[,]> greenHsvArrays;
                bool[] occludedArray;
                OpenCVObjectFinderUtils.GetObjectMasks(resizedImage, 25, 50, 1, referenceTemplate.CoarseSizeM, true,
                    templates,
                    AreaSimilarityThreshold, !IgnoreColor, () => CheckForTimeout(stopwatch), null,
                    // Input templates
                    out masks, out greenImageArea, out greenImageWidth, out greenImageHeight, out greenHsvArrays,
                    out occludedArray, // Output parameters
                    GenerateDebugImages);

                if (GenerateDebugImages)
                {
                    InitializeDebugImageFolder();
                    OnLogImage(colorImage, "original_image");
                }

                bool performClearanceMask = false;
                // Only positive values enable the clearance check. Both -1 and 0 leave every
                // object reported as clear.
                if (ClearancePixels > 0)
                {
                    performClearanceMask = true;
                }

                if (masks.Length > 0)
                {
                    maskCombined?.Dispose();
                    // Multiplying a clone by zero yields an all-zero mask with the same size and
                    // type. Every object mask is then ORed into it, forming the union that the
                    // clearance check compares against.
                    maskCombined = 0 * (masks[0].Clone());
                    masksCombined = new Mat[masks.Length];
                    for (int mi = 0; mi < masks.Length; mi++)
                    {
                        if (performClearanceMask)
                        {
                            CvInvoke.BitwiseOr(maskCombined, masks[mi], maskCombined, null);
                            // The clearance copy has to be cloned before the next line replaces
                            // masks[mi] with its bounding-box mask. After that replacement the
                            // original object outline is no longer reachable.
                            masksCombined[mi] = masks[mi].Clone();
                        }
                        masks[mi] = OpenCVObjectFinderUtils.MinAreaBoundingBoxMask(masks[mi], true);
                    }
                }

                for (int mi = 0; mi < masks.Length; mi++)
                {
                    Mat maskCoarse = masks[mi];
                    double[,] greenHsv = greenHsvArrays[mi];
                    double greenArea = greenImageArea[mi];
                    double greenHeight = greenImageHeight[mi];
                    double greenWidth = greenImageWidth[mi];
                    bool isOccluded = occludedArray[mi];
                    if (GenerateDebugImages)
                    {
                        OnLogImage(maskCoarse, mi, "mask");
                    }

                    ObjectFinderTemplateInfo bestTemplate = null;
                    double bestResemblance = 0.0;
                    double bestColorSimilarity = 0.0;
                    double bestAspectSimilarity = 0.0;
                    double bestHogSimilarity = 0.0;
                    double bestAngleCoarse = 0.0;
                    double bestCoarseX = 0.0;
                    double bestCoarseY = 0.0;
                    double bestSizeAddition = 0.0;
                    Point bestTlc = Point.Empty;
                    Stopwatch locationTimeStopwatch = Stopwatch.StartNew();
                    for (int templateIndex = 0; templateIndex < templateInformation.Count; templateIndex++)
                    {
                        ObjectFinderTemplateInfo templateInfo = templateInformation[templateIndex];
                        // Find the nearest template
                        if (LocateTemplate(stopwatch,
                            // Input sample data
                            resizedImage, maskCoarse, greenArea, greenHeight, greenWidth, greenHsv,
                            templateInfo.Template, // Template
                            // Output search data
                            out Point tlc, out double angleCoarse, out double hogSimilarity, out int coarseX, out int coarseY,
                            out double areaSimilarity, out double aspectSimilarity, out double colorSimilarity,
                            out double combinedSimilarity, out double sizeAddition))
                        {
                            int tlcX = tlc.X + coarseX - templateInfo.Template.Tlc.X;
                            int tlcY = tlc.Y + coarseY - templateInfo.Template.Tlc.Y;
                            // Maps the match back to full-resolution pixels. tlc is where the
                            // square crop starts in the resized image, coarseX is the match inside
                            // that crop, and the template's own Tlc is taken off to reach the
                            // template origin. For example, a crop at 100, a match at 10, a
                            // template Tlc of 5 and a Center of 20 at ratio 0.25 give (20 + 105) /
                            // 0.25 = 500.
                            double coarseLocationX = (templateInfo.Template.Center.X + tlcX) / templateInfo.Template.CoarseImageReductionRatio;
                            double coarseLocationY = (templateInfo.Template.Center.Y + tlcY) / templateInfo.Template.CoarseImageReductionRatio;

                            if (inspectionRegion.Contains((float)(extractedOriginX + coarseLocationX), (float)(extractedOriginY + colorImage.Height - coarseLocationY)))
                            {
                                if (bestTemplate == null)
                                {
                                    bestTemplate = templateInfo;
                                    bestResemblance = combinedSimilarity;
                                    bestColorSimilarity = colorSimilarity;
                                    bestAspectSimilarity = aspectSimilarity;
                                    bestHogSimilarity = hogSimilarity;
                                    bestAngleCoarse = angleCoarse;
                                    bestCoarseX = coarseX;
                                    bestCoarseY = coarseY;
                                    bestSizeAddition = sizeAddition;
                                    bestTlc = tlc;
                                }
                                else if (combinedSimilarity > bestResemblance)
                                {
                                    bestTemplate = templateInfo;
                                    bestResemblance = combinedSimilarity;
                                    bestColorSimilarity = colorSimilarity;
                                    bestAspectSimilarity = aspectSimilarity;
                                    bestHogSimilarity = hogSimilarity;
                                    bestAngleCoarse = angleCoarse;
                                    bestCoarseX = coarseX;
                                    bestCoarseY = coarseY;
                                    bestSizeAddition = sizeAddition;
                                    bestTlc = tlc;
                                }
                            }
                        }
                    }
                    locationTimeStopwatch.Stop();

                    if (bestTemplate != null)
                    {
                        int tlcX = bestTlc.X + (int)bestCoarseX - bestTemplate.Template.Tlc.X;
                        int tlcY = bestTlc.Y + (int)bestCoarseY - bestTemplate.Template.Tlc.Y;
                        double coarseLocationX = (bestTemplate.Template.Center.X + tlcX) / bestTemplate.Template.CoarseImageReductionRatio;
                        double coarseLocationY = (bestTemplate.Template.Center.Y + tlcY) / bestTemplate.Template.CoarseImageReductionRatio;

                        double refinementTimeMs = 0;
                        bool isRefined = false;
                        // Fine pass - only performed on the selected template
                        // Refinement is here, masks are scaled to new found size
                        maskFine?.Dispose();
                        maskFine = new Mat();
                        Size maskSize = new Size(
                            (int)(colorImage.Cols * bestTemplate.Template.FineImageReductionRatio),
                            (int)(colorImage.Rows * bestTemplate.Template.FineImageReductionRatio));
                        // The fine size follows the full image scaled by the fine ratio. For
                        // example, a 2000 x 1000 image at 0.5 gives a 1000 x 500 mask.
                        maskFine = OpenCVObjectFinderUtils.BinaryMaskResizeWrapper(maskCoarse, maskSize);
                        if (RefinePosition)
                        {
                            Stopwatch sw = Stopwatch.StartNew();
                            Mat maskFineDilated = new Mat();
                            maskFineDilated = OpenCVObjectFinderUtils.MorphWithBorder(maskFine, MorphOp.Dilate,
                                OpenCVObjectFinderUtils.MaskFineDilationKernelSize,
                                ElementShape.Rectangle);

                            fineImage = new Mat();
                            CvInvoke.Resize(colorImage, fineImage, maskSize, 0, 0, Inter.Lanczos4);

                            if (GenerateDebugImages)
                            {
                                OnLogImage(maskCoarse, mi, "fineImage_resized");
                            }

                            if (GenerateDebugImages)
                            {
                                OnLogImage(maskFineDilated, mi, "maskFine");
                            }

                            Point topLeftFine;
                            int bestXFine, bestYFine;

                            isRefined = RefineTemplate(fineImage, maskFineDilated, bestTemplate.Template, mi,
                                bestCoarseX,
                                bestCoarseY, bestAngleCoarse,
                                out topLeftFine, out bestXFine, out bestYFine);
                            if (isRefined)
                            {
                                // The refined position replaces the coarse one only when the fine
                                // match succeeds. Otherwise the coarse location is reported and
                                // the refined flag stays 0.
                                tlcX = topLeftFine.X + bestXFine - bestTemplate.Template.TopLeftFine.X;
                                tlcY = topLeftFine.Y + bestYFine - bestTemplate.Template.TopLeftFine.Y;
                                coarseLocationX = (bestTemplate.Template.CenterFine.X + tlcX) /
                                                  bestTemplate.Template.FineImageReductionRatio;
                                coarseLocationY = (bestTemplate.Template.CenterFine.Y + tlcY) /
                                                  bestTemplate.Template.FineImageReductionRatio;
                            }
                            sw.Stop();
                            refinementTimeMs = sw.ElapsedMilliseconds;
                        }

                        if (GenerateDebugImages)
                        {
                            Console.WriteLine($"Image Extraction Time: {s.ElapsedMilliseconds}");
                            Console.WriteLine($"Location Time: {locationTimeStopwatch.ElapsedMilliseconds}");
                            Console.WriteLine($"Refinement Time: {refinementTimeMs}");
                        }

                        bool isClear = true;
                        if (performClearanceMask)
                        {
                            // The clearance distance is scaled into fine-image pixels and rounded
                            // up. For example, 10 pixels at a fine ratio of 0.5 gives 5, and 3
                            // pixels at 0.5 gives 2.
                            int pixelClearance = (int)Math.Ceiling(ClearancePixels * bestTemplate.Template.FineImageReductionRatio);
                            Mat clearImage = OpenCVObjectFinderUtils.BinaryMaskResizeWrapper(maskCombined, maskFine.Size);
                            Mat templateImage = OpenCVObjectFinderUtils.BinaryMaskResizeWrapper(masksCombined[mi], maskFine.Size);

                            // The erosion size grows with the template's coarse size and with the
                            // ratio of fine to coarse scale. For example, CoarseSizeM 3, fine 0.5
                            // and coarse 0.25 give 54, which is then turned into a nearby odd
                            // size.
                            int clearanceMaskSize = OpenCVObjectFinderUtils.NearestOddNumber(
                                9*bestTemplate.Template.CoarseSizeM * bestTemplate.Template.FineImageReductionRatio / bestTemplate.Template.CoarseImageReductionRatio);
                            Mat templateImageDilated = OpenCVObjectFinderUtils.MorphWithBorder(templateImage, MorphOp.Erode, 
                                clearanceMaskSize,
                                ElementShape.Rectangle);
                            clearImage = OpenCVObjectFinderUtils.MorphWithBorder(clearImage, MorphOp.Erode, 
                                clearanceMaskSize,
                                ElementShape.Rectangle);

                            isClear = OpenCVObjectFinderUtils.CheckEnoughClearance(templateImageDilated, clearImage, pixelClearance);
                        }

                        double modifiedXOrigin = extractedOriginX + coarseLocationX;
                        // Image rows count downward from the top, so the row is flipped to count
                        // upward before the extracted origin is added. For example, with a
                        // 1000-row image and a row of 300, the result is origin Y + 700.
                        double modifiedYOrigin = extractedOriginY + (colorImage.Height - coarseLocationY);
                        double modifiedAngle = bestAngleCoarse;

                        // Apply the offset if the user has specified that its used for this template
                        if (bestTemplate.Parameters.UseOffset)
                        {
                            // The per-template offset is applied after conversion to output
                            // coordinates, so it acts in that frame and can change the reported
                            // angle as well as the position.
                            GplTransform transformedResult = new GplTransform(modifiedXOrigin, modifiedYOrigin, 0, 0, 0, modifiedAngle) * bestTemplate.Parameters.Offset;
                            modifiedXOrigin = transformedResult.X;
                            modifiedYOrigin = transformedResult.Y;
                            modifiedAngle = transformedResult.Roll;
                        }

                        VisionResult visionRes = new VisionResult();
                        visionRes.Xpos = modifiedXOrigin;
                        visionRes.Ypos = modifiedYOrigin;
                        visionRes.Theta = modifiedAngle;
                        visionRes.ObjectErrorCodeString = bestTemplate.Template.Name;
                        visionRes.vsStringData = bestTemplate.Template.Name;
                        visionRes.sData = new float[9];
                        // This is the 0-based Template1Name to Template4Name slot that holds the
                        // name, not the position in templateInformation.
                        visionRes.sData[specialData_TemplateNumber] = GetTemplateIndex(bestTemplate);
                        // The proportions are stored as percentages. For example, 0.8 is stored as
                        // 80.
                        visionRes.sData[specialData_ScalePercent] = (float) (bestSizeAddition*100.0f);
                        visionRes.sData[specialData_AspectSimilarity] = (float) (bestAspectSimilarity*100.0f);
                        visionRes.sData[specialData_HogSimilarity] = (float) (bestHogSimilarity*100.0f);
                        visionRes.sData[specialData_CombinedSimilarity] = (float) (bestResemblance*100.0f);
                        visionRes.sData[specialData_RefinedResult] = (isRefined == true) ? 1.0f : 0.0f;
                        // When colour is ignored, the colour score is reported as 100 so it never
                        // reads as a failed colour match.
                        visionRes.sData[specialData_ColorSimilarity] = IgnoreColor ? 100 : (float) (bestColorSimilarity*100.0f);
                        visionRes.sData[specialData_IsOccluded] = (isOccluded == true) ? 1.0f : 0.0f;
                        visionRes.sData[specialData_IsClear] = (isClear == true) ? 1.0f : 0.0f;
                        visionRes.ObjectID = objectID;
                        // Relative runs keep the index supplied for this location, while other
                        // runs number results in the order they were added.
                        visionRes.ObjectIndex = isRelative ? resultIndex : Result.Results.Count;
                        Result.Results.Add(visionRes);
                    }
                    else if (ReturnUnknownObjects)
                    {
                        // Save this result as an unknown result
                        VisionResult visionRes = new VisionResult();
                        visionRes.ObjectID = objectID;
                        Point compactResult = OpenCVObjectFinderUtils.FindGeometricCenter(maskCoarse);
                        // Unknown objects take their position from the geometric centre of the
                        // coarse mask, scaled by the first template's ratio. The cast to int
                        // truncates, so up to one pixel is lost in each axis before the origin is
                        // added.
                        visionRes.Xpos = (int) (compactResult.X/templateInformation[0].Template.CoarseImageReductionRatio);
                        visionRes.Ypos = (int) (compactResult.Y/templateInformation[0].Template.CoarseImageReductionRatio);
                        visionRes.Xpos = extractedOriginX + visionRes.Xpos;
                        visionRes.Ypos = extractedOriginY + (colorImage.Height - visionRes.Ypos);
                        visionRes.Theta = 0.0;
                        visionRes.ObjectErrorCodeString = "Unknown";
                        visionRes.vsStringData = "Unknown";
                        visionRes.sData = new float[9];
                        // Only the template number is set. The other score slots stay at 0, and -1
                        // marks the object as matched to no template.
                        visionRes.sData[specialData_TemplateNumber] = -1.0f;
                        visionRes.ObjectIndex = Result.Results.Count;
                        Result.Results.Add(visionRes);
                    }
                }
            }
            finally
            {
                colorImage?.Dispose();
                resizedImage?.Dispose();
                fineImage?.Dispose();
                maskFine?.Dispose();
                maskCombined?.Dispose();
                if (masks != null)
                {
                    foreach (Mat m in masks)
                    {
                        m.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to find the specified template in the resized image
        /// </summary>
        /// <param name="template">The template to locate</param>
        /// <param name="tlc">The best fit position of the template</param>
        /// <param name="bestSimilarity"> The similarity calculated</param>
        /// <param name="bestAngle">The angle of the fit template</param>
        /// <param name="bestX">Exact position of the template match</param>
        /// <param name="bestY">Exact position of the template match</param>
        /// <returns>Flag for success of the operation</returns>
        private bool LocateTemplate(Stopwatch stopwatch,
            // Input sample data
            Mat resizedImage, Mat mask, double area, double height, double width, double[,] hsvArray,
            // Template
            ObjectFinderTemplate template,
            // Output search data
            out Point tlc, out double bestAngle, out double bestSimilarity, out int bestX, out int bestY,
            out double areaSimilarity, // For x output when no mapping points
            out double aspectSimilarity, // For y value when not mapping points
            out double colorSimilarity, out double combinedSimilarity, out double sizeMatch)
        {
            // Variables for the search
            bestAngle = 0.0;
            bestSimilarity = 0.0;
            bestX = 0;
            bestY = 0;
            areaSimilarity = 0.0;
            sizeMatch = 0.0;
            aspectSimilarity = 0.0;
            colorSimilarity = 0.0;
            combinedSimilarity = 0.0;

            // Find the smallest square we can use for this image
            int squareSize = template.CalculateMinSquareSize();

            // Crop the images to the square size
            Mat croppedRegistered;
            // The crop is two pixels larger than the template's minimum square. tlc returns where
            // the crop starts, so that matches inside the crop can be mapped back to the resized
            // image.
            OpenCVObjectFinderUtils.CropImageToSquare(resizedImage, mask, squareSize + 2, out croppedRegistered,
                out tlc);
            
            // Inpaint the uncropped image
            croppedRegistered = OpenCVObjectFinderUtils.InpaintImage(croppedRegistered);

#region Coarse Calculations

            // Determine the template percent resemblance
            areaSimilarity = Math.Min(area, template.Area)/Math.Max(area, template.Area);
            sizeMatch = area/template.Area;

            // Calculate the similarity between the two objects based on the aspect ratio
            double greenAspect = width/height;
            double targetAspect = template.Width/template.Height;
            // For example, a 40 x 20 object has aspect 2.0 and a 30 x 20 template has aspect 1.5,
            // giving a similarity of 0.75.
            aspectSimilarity = Math.Min(greenAspect, targetAspect)/Math.Max(greenAspect, targetAspect);

            // Initial rejection based on size and aspect
            double convertedAreaThreshold = ConvertThresholdToProportion(AreaSimilarityThreshold);
            // The aspect ratio is tested against the area threshold as well; there is no separate
            // aspect threshold. Rejecting on area and aspect first avoids the colour and HOG work
            // for objects that plainly do not fit.
            if (areaSimilarity < convertedAreaThreshold || aspectSimilarity < convertedAreaThreshold)
            {
                return false;
            }
            
            // Histogram similarity
            if (!IgnoreColor)
            {
                colorSimilarity = OpenCVObjectFinderUtils.HsvHistogramSimilarity(hsvArray, template.HsvArray, null);
                if (colorSimilarity < ConvertThresholdToProportion(ColorSimilarityThreshold))
                {
                    return false;
                }
            }

            // Use a greater rejection threshold for the coarse pass
            // This doesn't significantly slow down the vision time
            int hogDownsample = 3;
            if (
                !OpenCVObjectFinderUtils.GetOrientationDeltaWithSlidingWindow(
                    template.HogImage, croppedRegistered, template, 
                    5.0,
                    MinimumSearchAngle,
                    MaximumSearchAngle, hogDownsample,
                    -1000000, 1000000, -1000000, 1000000,
                    !IgnoreColor,
                    // Perform this on macro search blocks
                    () => CheckForTimeout(stopwatch),
                    out bestAngle, out bestSimilarity, out bestX,
                    out bestY))
            {
                return false;
            }

            // Macro search block size
            double halfBlockSize = 1.1 * hogDownsample;
            double fineMinX = bestX - halfBlockSize;
            double fineMaxX = bestX + halfBlockSize;
            double fineMinY = bestY - halfBlockSize;
            double fineMaxY = bestY + halfBlockSize;

#endregion
#region Fine Calculations

            // Attempt to refine the result of the very coarse search
            // Set down sample to 1 for very fine pass
            int hogDownsampleFine = 1;
            if (
                !OpenCVObjectFinderUtils.GetOrientationDeltaWithSlidingWindow(
                    template.HogImage, croppedRegistered, template,
                    0.5,
                    bestAngle - 7, bestAngle + 7,
                    hogDownsampleFine,
                    fineMinX, fineMaxX, fineMinY, fineMaxY,
                    !IgnoreColor,
                    () => CheckForTimeout(stopwatch),
                    out bestAngle, out bestSimilarity, out bestX,
                    out bestY))
            {
                return false;
            }


            // bestSimilarity is between 0 and 1
            // This rejects images with a low similarity threshold
            if (bestSimilarity < ConvertThresholdToProportion(HogSimilarityThreshold))
            {
                return false;
            }
#endregion
            if (!IgnoreColor)
            {
                // The weights sum to 1, so the score stays in [0, 1]. For example, HOG 0.9, colour
                // 0.8 and min(aspect, area) 0.75 give 0.36 + 0.32 + 0.15 = 0.83.
                combinedSimilarity = 0.4 * bestSimilarity + 0.4 * colorSimilarity + 0.2 * Math.Min(aspectSimilarity, areaSimilarity);
            }
            else
            {
                // Color histograms are not used when ignored
                combinedSimilarity = 0.8 * bestSimilarity + 0.2 * Math.Min(aspectSimilarity, areaSimilarity);
            }

            return true;
        }
        

        private bool RefineTemplate(Mat fineImage, Mat maskFine, ObjectFinderTemplate template,
            int templateIndex, double coarseX, double coarseY, double coarseAngle,
            out Point topLeftFine, out int bestX, out int bestY)
        {
            bestX = 0;
            bestY = 0;


            // The fine image should already have been scaled to the right size
            Mat fineCropped;
            OpenCVObjectFinderUtils.CropImageToSquare(fineImage, maskFine, out fineCropped, out topLeftFine);

            // Add a border to the fine cropped image to allow the offset to join the two an not go outside image
            // BorderConstant used to prevent 0 - 0 reducing to zero similarity
            int borderSize = (int)(200*template.FineImageReductionRatio);
            CvInvoke.CopyMakeBorder(fineCropped, fineCropped, borderSize, borderSize, borderSize, borderSize, BorderType.Constant, new MCvScalar());
            if (GenerateDebugImages)
            {
                OnLogImage(fineCropped, templateIndex, "refinedImage_MakeBorder");
            }

            Point rotationCenter = new Point((int) (template.TemplateImageFine.Width/2.0),
                (int)(template.TemplateImageFine.Height/2.0));
            // The fine template is rotated about its own centre by the coarse angle, so the offset
            // search below only needs to find a translation.
            Mat rotated = OpenCVObjectFinderUtils.RotateImage(template.TemplateImageFine, coarseAngle,
                rotationCenter, Inter.Lanczos4, BorderType.Replicate, new MCvScalar());

            if (GenerateDebugImages)
            {
                OnLogImage(template.TemplateImageFine, templateIndex, "fine_template_pre_rotation");
                OnLogImage(rotated, templateIndex, "fine_rotated_template");
            }

            // Calculate the expected center from the coarse pass

            double ratio = template.FineImageReductionRatio/template.CoarseImageReductionRatio;
            // For example, a fine ratio of 0.5 gives 50. With a border of 100 and a scaled coarse
            // X of 80, X is passed as 130 and 230.
            int searchMargin = (int) (100*template.FineImageReductionRatio); // Artifically arbitrary smaller delta

            // Convert the coarse centers back to the prefine start points
            Rectangle searchRegion = new Rectangle(
                (int) (coarseX*ratio) + borderSize - searchMargin, // X min
                (int) (coarseY*ratio) + borderSize - searchMargin, // Y min
                (int) (coarseX*ratio) + borderSize + searchMargin, // X max
                (int) (coarseY*ratio) + borderSize + searchMargin); // Y max

            Point topLeft;

            if (
                !OpenCVObjectFinderUtils.FindTemplateOffset(fineCropped, rotated, 0.30, searchRegion, out topLeft))
            {
                return false;
            }

            // Removes the border added above, so the offset is relative to the unpadded crop.
            bestX = topLeft.X - borderSize;
            bestY = topLeft.Y - borderSize;
            return true;
        }

        /// <summary>
        /// Gets the index of the selected template
        /// </summary>
        /// <param name="selectedTemplate">Currently selected template</param>
        /// <returns>Index of currently slected template, or -1 if not selected</returns>
        private int GetTemplateIndex(ObjectFinderTemplateInfo selectedTemplate)
        {
            string[] templateNames = new[] {Template1Name, Template2Name, Template3Name, Template4Name};
            string templateName = selectedTemplate.TemplateName;

            // If the same name is entered in more than one slot, the first matching slot is
            // returned.
            return Array.IndexOf(templateNames, templateName);
        }

        /// <summary>
        /// Increments the debug image sample index ready for the next vision execution
        /// </summary>
        private void IncrementToNextSampleIndex()
        {
            // The index cycles through 0 to 9, so at most ten folders (Name_0 to Name_9) exist,
            // and the eleventh run reuses Name_0.
            debugFileSetIndex = (debugFileSetIndex + 1) % MaxDebugFileSetCount;
        }

        /// <summary>
        /// Cycles the oldest debug image collection to prepare for the next vision execute
        /// </summary>
        private void InitializeDebugImageFolder()
        {
            string folder = GetDebugImageFolder();
            // The existing folder for this index is deleted first, so a reused index drops the
            // images from the run ten executions earlier.
            FileUtils.DeleteDirectory(folder);
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Gets the folder that debug images are generated for
        /// </summary>
        /// <returns>The full path to the sample index folder</returns>
        private string GetDebugImageFolder()
        {
            return Path.Combine(VisionSystem.TemporaryDirectory, Name + "_" + StringUtils.ToString(debugFileSetIndex));
        }

        /// <summary>
        /// Saves the specified debug image
        /// </summary>
        /// <param name="image">Image to save</param>
        /// <param name="templateIndex">Template sample index</param>
        /// <param name="imageName">Unique name for the overview measurement</param>
        private void OnLogImage(Mat image, int templateIndex, string imageName)
        {
            string index = imageName + "_" + StringUtils.ToString(templateIndex);
            OnLogImage(image, index);
        }

        /// <summary>
        /// Saves the specified debug image
        /// </summary>
        /// <param name="image">Image to save</param>
        /// <param name="imageName">Unique name for the overview measurement</param>
        private void OnLogImage(Mat image, string imageName)
        {
            string imagePath = Path.Combine(GetDebugImageFolder(), imageName + ".jpg");
            image.Save(imagePath);
        }

        /// <summary>
        /// Checks if the tool should return a timeout error
        /// </summary>
        /// <param name="stopwatch">Timer measuring elapsed time</param>
        private void CheckForTimeout(Stopwatch stopwatch)
        {
            // Called from inside the search loops. Throwing here unwinds through DoItInternal,
            // whose finally block still disposes the images, and the exception is caught in Doit.
            if (stopwatch.ElapsedMilliseconds > MaxLocationTime)
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Converts an integer threshold into a [0, 1] proportion
        /// </summary>
        /// <param name="value">Threshold in range [1, 100]</param>
        /// <returns>The threshold converted to a proportion</returns>
        private double ConvertThresholdToProportion(double value)
        {
            // For example, a threshold of 50 becomes 0.5. The setters keep thresholds in [1, 100],
            // so the result is in [0.01, 1].
            return value / 100;
        }
        /// <summary>
        /// Clears the links
        /// </summary>
        /// <param name="Mode">The operation mode.</param>
        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            return 0;
        }

        /// <summary>
        /// Clears the relative tool.
        /// </summary>
        /// <param name="vsTool">The vs tool.</param>
        public int ClearRelTool(IVisionTool vsTool)
        {
            return 0;
        }

        /// <summary>
        /// Initializes the handles for tool interactions.
        /// </summary>
        /// <param name="visionSystem">The vision system.</param>
        /// <param name="logService"> </param>
        /// <param name="cameraNumber">The camera number.</param>
        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new ArrayList();
        }

        /// <summary>
        /// Inits the tool.
        /// </summary>
        public int InitTool()
        {
            return 0;
        }

        /// <summary>
        /// Inits the tool properties.
        /// </summary>
        public void InitToolProperties()
        {
            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
            ShowResults = VsResultType.FRAME;
            HogSimilarityThreshold = 50;
            AreaSimilarityThreshold = 50;
            ColorSimilarityThreshold = 50;
            // The search time budget defaults to 20000 ms for the whole execution.
            MaxLocationTime = 20000;
            RefinePosition = true;
            // Colour matching is off by default, and the clearance check is disabled with -1.
            IgnoreColor = true;
            ClearancePixels = -1;

            // Set the default roi
            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
        }

        /// <summary>
        /// Initializes the tool result display.
        /// </summary>
        protected override void InitializeToolResultsDisplay()
        {
            // Each included index sets one bit. The combined similarity and refined-result slots
            // are left out, so those two values are not displayed.
            ToolDisplayResults = VisionToolUtils.ToBitValue(specialData_TemplateNumber) + VisionToolUtils.ToBitValue(specialData_ScalePercent) + VisionToolUtils.ToBitValue(specialData_AspectSimilarity)
                + VisionToolUtils.ToBitValue(specialData_HogSimilarity) + VisionToolUtils.ToBitValue(specialData_ColorSimilarity) + VisionToolUtils.ToBitValue(specialData_IsOccluded)
                + VisionToolUtils.ToBitValue(specialData_IsClear);
        }

        #region IDisposable Members

        /// <summary>
        /// IDisposable Members Implementation
        /// </summary>
        /// <param name="disposing">Disposing flag</param>
        protected override void Dispose(bool disposing)
        {
            // Both disposing and finalizing release the templates. The list is cleared, so any
            // later InitializeTemplates call loads every template again.
            foreach (ObjectFinderTemplateInfo templateInfo in templateInformation)
            {
                templateInfo.Dispose();
            }
            templateInformation.Clear();
        }

        #endregion

        /// <summary>
        /// IVisionTool Members implementation
        /// </summary>
        /// <returns>Clone</returns>
        public IVisionTool Clone()
        {
            ObjectFinder clone = new ObjectFinder();
            // Handles are set up before any properties are copied. RelativeToolName resolves the
            // relative tool by name through them, so this order has to hold.
            clone.InitializeHandles(VisionSystem, LogService, CameraNumber);
            clone.InitTool();
            clone.Name = Name;
            clone.Height = Height;
            clone.Width = Width;
            clone.XPos = XPos;
            clone.YPos = YPos;
            clone.Angle = Angle;
            clone.RelativeToolName = RelativeToolName;

            clone.ClearancePixels = ClearancePixels;
            // The clone's maximum is already 360 from its constructor, so any stored minimum is
            // accepted before the maximum is copied.
            clone.MinimumSearchAngle = MinimumSearchAngle;
            clone.MaximumSearchAngle = MaximumSearchAngle;
            clone.GenerateDebugImages = GenerateDebugImages;
            clone.RefinePosition = RefinePosition;
            clone.IgnoreColor = IgnoreColor;
            clone.MaxLocationTime = MaxLocationTime;
            clone.ReturnUnknownObjects = ReturnUnknownObjects;

            // Only the template names are copied. The clone loads its own templates on its first
            // run.
            clone.Template1Name = Template1Name;
            clone.Template2Name = Template2Name;
            clone.Template3Name = Template3Name;
            clone.Template4Name = Template4Name;

            clone.ColorSimilarityThreshold = ColorSimilarityThreshold;
            clone.HogSimilarityThreshold = HogSimilarityThreshold;
            clone.AreaSimilarityThreshold = AreaSimilarityThreshold;
            clone.ShowTemplateName = ShowTemplateName;
            clone.ResultDisplayColor = ResultDisplayColor;
            clone.ResultDisplayScale = ResultDisplayScale;
            clone.ResultFontSize = ResultFontSize;
            clone.ShowResults = ShowResults;
            return clone;
        }
        /// <summary>
        /// Performs any error checking that should be done independent of the execute location
        /// </summary>
        /// <returns> error status upon failure</returns>
        public override ErrorCodes PreProcessExecutionCheck()
        {
            if (InitializeTemplates())
            {
                // Check if all the templates match
                // I.e. we can't use two templates with different CoarseImageReductionRatios currently
                int numDifferentReductionRatios = templateInformation.Select(ti => ti.Template.CoarseImageReductionRatio).Distinct().Count();
                if (numDifferentReductionRatios > 1)
                {
                    return ErrorCodes.FAIL_TOOL_PARAMETERS_CONFLICT;
                }
            }

            return ErrorCodes.PASS;
        }
    }
}
