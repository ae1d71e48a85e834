/*
 * Classifies rectangular regions of the camera image with a trained support vector machine. Doit
 * gets the locations to inspect, possibly from a relative tool, and makes sure the model is
 * loaded. It then runs DoItInternal once per location. That method cuts out a region of training
 * size, and ProcessImage turns it into HOG features, with SIFT features added when enabled.
 * DetectObject turns the SVM's signed distance into a found or not-found prediction and a
 * confidence. Each inspected location adds one VisionResult to Result.Results, and IsComplete
 * stops repeat runs until ClearLinks resets it.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Features2D;
using Emgu.CV.ML;
using Emgu.CV.ML.MlEnum;
using Emgu.CV.Util;
using ObmeRel.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ObmeRel.Tools.Wrappers
{
    public class Classifier : VisionToolBase, IVisionTool
    {
        public Classifier()
        {
            // The tool reads the image as an OpenCV Mat, since the extraction, resizing and
            // feature code below all work on Mat.
            ImageBufferAccessType = Camera.ImageBufferType.Mat;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.NONE;
            ResultDisplayScale = 1;
            Result.Results = new ArrayList();

            // The SVM and SIFT objects are created once and reused for the life of the tool; later
            // model changes reload data into the same svm instance.
            svm = new SVM();
            sift = new SIFT();
            parameters = new ClassifierParameters();
        }

        #region Members

        /// <summary>
        /// Releases the native OpenCV objects the tool holds; the HOG descriptor reference is
        /// cleared so it cannot be disposed twice.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            hogDescriptor?.Descriptor?.Dispose();
            hogDescriptor = null;

            svm?.Dispose();
            sift?.Dispose();
        }

        /// <summary>
        /// Every model is a set of files in this folder named after ModelName: the SVM (".xml"),
        /// its parameters (".parameters.xml") and, when PCA is used, the projection data
        /// (".pca.xml").
        /// </summary>
        private string ClassifierDataFolder => Path.Combine(VisionSystem.CacheDirectory, "Classifier");

        private readonly SVM svm;
        private readonly SIFT sift;
        private HogDescriptorEx hogDescriptor;
        private ClassifierParameters parameters;

        /// <summary>
        /// PCA mean and eigenvectors, filled only when the loaded parameters enable PCA;
        /// DetectObject projects features with them before prediction.
        /// </summary>
        private Mat pcaMean;
        private Mat pcaEigenvectors;

        private IVisionTool relativeVisionTool;

        #endregion

        #region Model Members

        /// <summary>
        /// Together with the next field, this is the cache key for InitializeModel. A reload
        /// happens only when the model name or the SVM file's write time differs from the values
        /// stored after the last successful load.
        /// </summary>
        private string lastLoadedModel;
        private DateTime lastLoadedFileAccessTime;

        #endregion

        #region Properties

        [Browsable(false)]
        public override float XPos { get; set; }

        [Browsable(false)]
        public override float YPos { get; set; }

        [Browsable(false)]
        public float Width { get; set; }

        [Browsable(false)]
        public float Height { get; set; }

        [Browsable(false)]
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            // The tool is kept as a reference; the name is resolved both ways by base-class
            // helpers, so a name that resolves to no tool leaves the reference unset.
            get => GetRelativeToolName(relativeVisionTool);
            set => relativeVisionTool = GetRelativeTool(value);
        }

        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("The name of the model to use when classifying")]
        public string ModelName { get; set; }

        [Browsable(false)]
        public bool IsComplete { get; set; }

        /// <summary>
        /// Result container
        /// </summary>
        private ResultObject oResult = new ResultObject();

        [Browsable(false)]
        public ResultObject Result
        {
            get => oResult;
            set => oResult = value;
        }

        /// <summary>
        /// Inspection limits do not apply to this tool: the getter always returns 0 and assigned
        /// values are discarded.
        /// </summary>
        [Browsable(false)]
        public float InspectMin
        {
            get => 0;
            set
            {
            }
        }

        [Browsable(false)]
        public float InspectMax
        {
            get => 0;
            set
            {
            }
        }

        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            // Builds a new list on each call, holding the relative tool or nothing.
            get
            {
                ArrayList arrltemp = new ArrayList();
                if (relativeVisionTool != null)
                {
                    arrltemp.Add(relativeVisionTool);
                }
                return arrltemp;
            }
        }

        #endregion

        #region Tools Display Properties

        [Browsable(false)]
        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        public VsResultType ShowResults { get; set; }

        [Browsable(true)]
        [Description("The color to use when rendering the positive result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultColor PositiveResultColor { get; set; }

        [Browsable(true)]
        [Description("The color to use when rendering the negative result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultColor NegativeResultColor { get; set; }


        [Browsable(false)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultColor ResultDisplayColor { get; set; }

        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public double ResultDisplayScale { get; set; }

        #endregion

        #region Not supported properties (set in Load or not used)

        [Browsable(false)]
        public override float Angle { get => 0; set { } }

        [Browsable(false)]
        public float OffsetX { get => 0; set { } }

        [Browsable(false)]
        public float OffsetY { get => 0; set { } }

        [Browsable(false)]
        public float OffsetAngle { get => 0; set { } }

        [Browsable(false)]
        public int MaxResults { get => 0; set { } }

        #endregion Not supported properties (set in Load or not used)

        [Browsable(false)]
        public bool ResultOnNotFound => false;

        [Browsable(false)]
        public override VsResultType ResultType { get; protected set; }

        #region Nid Methods

        /// <summary>
        /// Returns 0 in every path that returns. A missing or unreadable model throws instead, so
        /// callers see model errors as exceptions and not as a status code.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            // If it's already completed don't run again
            if (IsComplete)
            {
                return 0;
            }

            // Clear the Result
            Result.Results.Clear();

            // A tool set relative to itself is skipped. IsComplete stays false here, so the check
            // runs again on every call.
            if (Object.ReferenceEquals(relativeVisionTool, this))
                return 0;
            // Throws after Result.Results has already been cleared, so a model error leaves no
            // stale results behind.
            if (!InitializeModel())
                throw new InvalidOperationException("Model file error");

            // Get current offset
            GetLocationsToExecute(oMode, isRemote, relativeVisionTool
                , out double[] centerXs, out double[] centerYs, out double[] thetas
                , out int[] objectIds, out int[] resultIndices, out bool relativeToolInRemote);

            // The location arrays are parallel: index i of each array describes the same object,
            // and each index yields at most one result.
            for (int i = 0; i < centerXs.Length; i++)
            {
                double x = centerXs[i];
                double y = centerYs[i];
                double angle = thetas[i];
                int objectId = objectIds[i];
                int resultIndex = resultIndices[i];

                DoItInternal(objectId, resultIndex, x, y, angle);
            }

            // Set only after every location has been processed; a throw part-way leaves the tool
            // incomplete, so it will run again.
            IsComplete = true;
            return 0;
        }

        private bool InitializeModel()
        {
            // Returns false for an empty name, missing files, or a failed SVM or parameter load.
            // None of these updates the cache key, so the next call tries the load again.
            string modelName = ModelName;

            if (string.IsNullOrEmpty(modelName))
            {
                return false;
            }

            string folder = ClassifierDataFolder;
            string svmFile = Path.Combine(folder, ModelName + ".xml");
            string parametersFile = Path.Combine(folder, ModelName + ".parameters.xml");

            // The cache check uses the SVM file's write time only, so rewriting just the
            // parameters or PCA file without touching the SVM file does not trigger a reload.
            DateTime fileModifiedTime = new FileInfo(svmFile).LastWriteTime;
            if (lastLoadedModel == modelName && fileModifiedTime == lastLoadedFileAccessTime)
            {
                return true;
            }

            pcaMean?.Dispose();
            pcaEigenvectors?.Dispose();

            if (!File.Exists(svmFile) || !File.Exists(parametersFile))
            {
                return false;
            }

            bool readStatus = true;
            try
            {
                // Load failures are caught and logged so that this method reports them through its
                // return value; Doit then turns false into an exception.
                svm.Load(svmFile);
            }
            catch (Exception e)
            {
                readStatus = false;
                Log(e);
            }

            if (!readStatus)
            {
                return false;
            }

            readStatus = parameters.LoadParameters(parametersFile);
            if (!readStatus)
            {
                return false;
            }

            if (parameters.UsePCA)
            {
                string pcaFile = Path.Combine(folder, ModelName + ".pca.xml");
                if (!File.Exists(pcaFile))
                {
                    return false;
                }

                pcaMean = new Mat();
                pcaEigenvectors = new Mat();
                // The "mean" and "eigenvector" nodes must match what was stored at training time;
                // ReadMat fills the Mats created just above.
                using (FileStorage storage = new FileStorage(pcaFile, FileStorage.Mode.Read, null))
                {
                    storage.GetNode("mean").ReadMat(pcaMean);
                    storage.GetNode("eigenvector").ReadMat(pcaEigenvectors);
                }
            }

            // The old native descriptor is released before GenerateDescriptor replaces the
            // reference, so a reload does not leak it.
            hogDescriptor?.Descriptor?.Dispose();
            // The HOG descriptor is rebuilt from the loaded parameters and the current primary
            // image, so it is created only after LoadParameters succeeds.
            parameters.GenerateDescriptor(HardwareCamera.PrimaryImage, out hogDescriptor);

            lastLoadedModel = modelName;
            lastLoadedFileAccessTime = fileModifiedTime;
            return true;
        }

        /// <summary>
        /// Classifies an ROI of the training size centred on the given location. The ROI is
        /// adjusted in place by the bounds check, and nothing is added when it falls outside the
        /// image.
        /// </summary>
        private void DoItInternal(int objectId, int resultIndex, double x, double y, double angle)
        {
            Mat mat = null;
            try
            {
                double roiX = x;
                double roiY = y;
                double roiWidth = parameters.RoiWidth;
                double roiHeight = parameters.RoiHeight;

                // Returning here adds no result for this location, so Result.Results can hold
                // fewer entries than the number of locations.
                if (!VisionToolUtils.CheckRectangularRoiBounds(HardwareCamera, ref roiX, ref roiY, angle, ref roiWidth, ref roiHeight))
                {
                    return;
                }

                // Calculate sampling parameters
                parameters.CalculateSamplingParameters(HardwareCamera.PrimaryImage,
                    out int yResize, out int xResize, out int objectRowSize, out int objectColumnSize,
                    out int rowCropStart, out int rowCropEnd, out int columnCropStart, out int columnCropEnd);

                // The crop bounds give the size that samples are resized to before feature
                // extraction. For example, rows cropped from 10 to 74 give a height of 64. Because
                // of this resize, the feature vector keeps the length the model expects even when
                // the bounds check has changed the ROI size.
                int rowResize = Math.Abs(rowCropEnd - rowCropStart);
                int columnResize = Math.Abs(columnCropEnd - columnCropStart);

                if (parameters.UseColor)
                {
                    // Colour extraction yields several channels, and ProcessImage computes
                    // features for each one. UseColor must therefore match the setting used in
                    // training, or the feature length will differ.
                    mat = CameraImage.ExtractColorMatImage(roiX, roiY, roiWidth, roiHeight, out _, out _);
                }
                else
                {
                    mat = CameraImage.ExtractGrayscaleMatImage(roiX, roiY, roiWidth, roiHeight, out _, out _);
                }
                float[] features = ProcessImage(mat, columnResize, rowResize);

                DetectObject(features, out float prediction, out float confidence);

                // The stored position is the ROI after the bounds check, which may differ from the
                // location passed in.
                VisionResult vs = new VisionResult
                {
                    Xpos = roiX, // XPos
                    Ypos = roiY, // YPos
                    Theta = angle,
                    sData = new float[4],
                    ObjectIndex = resultIndex,
                    ObjectID = objectId
                };
                vs.sData[SpecialData_Prediction] = prediction;
                vs.sData[SpecialData_Confidence] = confidence;
                // The training ROI size, not the adjusted one, is reported so that displays can
                // draw the region the model was trained on.
                vs.sData[SpecialData_TrainingRoiWidth] = (float)parameters.RoiWidth;
                vs.sData[SpecialData_TrainingRoiHeight] = (float)parameters.RoiHeight;

                Result.Results.Add(vs);
            }

            finally
            {
                // The extracted image is released even when feature extraction or prediction
                // throws.
                mat?.Dispose();
            }
        }

        /// <summary>
        /// Resizes to columns × rows (Size takes width first), then splits the image into channels.
        /// Each channel's features are appended in channel order, so a three-channel image gives
        /// three consecutive blocks. Each split channel is disposed after use.
        /// </summary>
        private float[] ProcessImage(Mat openCvImage, int columnResize, int rowResize)
        {
            List<float> allFeatures = new List<float>();
            using (Mat resize = new Mat())
            {
                CvInvoke.Resize(openCvImage, resize, new Size(columnResize, rowResize), 0, 0, Inter.Linear);
                Mat[] channels = resize.Split();
                foreach (Mat channel in channels)
                {
                    // When SIFT is enabled, the HOG block for this channel is replaced by the
                    // normalised HOG vector followed by the SIFT features.
                    float[] features = hogDescriptor.Descriptor.Compute(channel);
                    if (parameters.UseSift)
                    {
                        features = CalculateSift(channel, features);
                    }
                    allFeatures.AddRange(features);
                    channel.Dispose();
                }
            }
            return allFeatures.ToArray();
        }

        private void DetectObject(float[] features, out float prediction, out float confidence)
        {
            using (Matrix<float> featuresmatrix = features.ToMatrix())
            {
                using (Mat result = new Mat())
                {
                    // When the model was trained on projected data, features are projected with
                    // the stored mean and eigenvectors before prediction. Flag 1 (raw output) asks
                    // for the signed distance instead of the class label.
                    if (parameters.UsePCA)
                    {
                        using (Mat newM = new Mat())
                        {
                            CvInvoke.PCAProject(featuresmatrix, pcaMean, pcaEigenvectors, newM);
                            svm.Predict(newM, result, 1);
                        }
                    }
                    else
                    {
                        svm.Predict(featuresmatrix, result, 1);
                    }

                    // Only the first element of the raw output is read. With raw output this is
                    // the signed distance from the decision boundary.
                    float dist = (float)result.GetData(true).GetValue(0, 0);
                    // Maps the distance magnitude into the range 0 to 100. For example, a distance
                    // of -0.5 gives 100 × tanh(0.5) ≈ 46.2, and a distance of 2 gives about 96.4.
                    confidence = (float)(100 * Math.Tanh(Math.Abs(dist)));
                    // A negative distance counts as Found. A distance of exactly 0 counts as
                    // NotFound, with a confidence of 0.
                    prediction = (dist < 0) ? (float)DetectionResult.Found : (float)DetectionResult.NotFound;
                }
            }
        }

        /// <summary>
        /// Returns the normalised HOG vector followed by the normalised result of
        /// ComputeMeanDescriptor, which is applied to the SIFT descriptors of the channel.
        /// </summary>
        private float[] CalculateSift(Mat image, float[] features)
        {
            using (Matrix<float> featuresmatrix = features.ToMatrix())
            using (Matrix<float> normalizedmatrix = featuresmatrix.Normalize())
            using (VectorOfKeyPoint kp = new VectorOfKeyPoint())
            using (Mat des = new Mat())
            {
                sift.DetectAndCompute(image, null, kp, des, false);
                Matrix<float> descriptors;
                // When no keypoints are found, a single zero row of 128 columns, the width of a
                // SIFT descriptor, stands in for the descriptors. This keeps the rest of the
                // calculation working on a non-empty matrix.
                if (des.IsEmpty)
                {
                    descriptors = new Matrix<float>(1, 128);
                    descriptors.SetZero();
                }
                else
                {
                    descriptors = new Matrix<float>(des.Rows, des.Cols);
                    des.CopyTo(descriptors);
                }

                using (descriptors)
                using (Matrix<float> meanLessMatrix = descriptors.ComputeMeanDescriptor().ToMatrix())
                using (Matrix<float> siftNormalizedMatrix = meanLessMatrix.Normalize())
                {
                    float[] siftFeatures = siftNormalizedMatrix.To1DArray();

                    features = normalizedmatrix.To1DArray().Concat(siftFeatures).ToArray();
                }
            }
            return features;
        }

        /// <summary>
        /// Resetting IsComplete is what allows the next Doit call to classify again.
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

        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            // Gives the tool a fresh result list after the base class sets up its handles.
            Result.Results = new ArrayList();
        }

        public int InitTool()
        {
            return 0;
        }

        /// <summary>
        /// Sets the display defaults and places the ROI using the camera. It needs HardwareCamera,
        /// so it must run after InitializeHandles.
        /// </summary>
        public void InitToolProperties()
        {
            PositiveResultColor = ResultColor.Gold;
            NegativeResultColor = ResultColor.Red;
            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
            ShowResults = VsResultType.POINT;

            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
        }


        #endregion

        protected override void InitializeToolResultsDisplay()
        {
            // The display mask is the sum of the bit values for rotation and reference line.
            ToolDisplayResults =
                VisionToolUtils.ToBitValue((int)ResultsToDisplay.Rotation) +
                VisionToolUtils.ToBitValue((int)ResultsToDisplay.ReferenceLine);
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public IVisionTool Clone()
        {
            // Copies configuration only. The clone's model-cache fields start empty, so its first
            // Doit loads the model itself.
            Classifier ret = new Classifier();

            ret.InitializeHandles(VisionSystem, LogService, CameraNumber);
            ret.InitTool();
            ret.Name = Name;
            ret.Height = this.Height;
            ret.Width = this.Width;
            ret.XPos = XPos;
            ret.YPos = YPos;
            ret.Angle = Angle;
            // The relative tool is copied by name and resolved again through the clone's own
            // handles.
            ret.RelativeToolName = RelativeToolName;
            ret.ModelName = ModelName;
            ret.ResultDisplayColor = ResultDisplayColor;
            ret.ResultDisplayScale = ResultDisplayScale;
            ret.NegativeResultColor = NegativeResultColor;
            ret.PositiveResultColor = PositiveResultColor;

            return ret;
        }

        /// <summary>
        /// Index positions in VisionResult.sData, which DoItInternal sizes to four entries.
        /// </summary>
        const int SpecialData_Prediction = 0;
        const int SpecialData_Confidence = 1;
        const int SpecialData_TrainingRoiWidth = 2;
        const int SpecialData_TrainingRoiHeight = 3;
    }
}
