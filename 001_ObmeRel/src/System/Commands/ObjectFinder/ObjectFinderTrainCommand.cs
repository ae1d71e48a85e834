/*
 * Serves get and set property commands that capture, train, store and manage object finder
 * templates under a Finder folder in the vision system cache. Each template owns a folder of
 * TrainingImage_N.jpg samples taken from the selected camera, with Name.template and
 * Name.parameters files stored beside that folder. Training runs on a background executor:
 * trainstart queues ProcessTrain, trainstatus reports "1" while it runs or the stored result
 * afterwards, and traincancel sets a flag that CheckForCancel turns into an exception inside the
 * pipeline. The pipeline scales the first sample twice, segments the object, crops both scales and
 * stores HOG features for 720 rotations in the template.
 */
using System;
using System.IO;
using System.Linq;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;

using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Util;
using ObmeRel.Utils;
using ObmeRel.Camera;
using ObmeRel.Camera.Extraction;

namespace ObmeRel.System.Commands.ObjectFinder
{
    /// <summary>
    /// Command handlers and the background training run both read and write the fields below, so
    /// parameters, trainingStatus and cancelTraining form the state that ties trainstart,
    /// trainstatus, traincancel, load and save together.
    /// </summary>
    internal class ObjectFinderTrainCommand : PropertyQueryCommandBase
    {
        #region const
        /// <summary>
        /// The Finder folder sits directly under the cache directory and holds every template's
        /// .template and .parameters files plus one training folder per template name.
        /// </summary>
        private const string FinderRootFolder = "Finder";
        /// <summary>
        /// The base name is the glob prefix used by GetTemplateSampleImages and the pattern builds
        /// new names, so both must start with the same text or saved samples will not be found.
        /// </summary>
        private const string SampleFileNameBase = "TrainingImage_";
        private const string SampleFileNamePattern = "TrainingImage_{0}";
        private const string SampleFileExtension = ".jpg";
        private const bool UseColor = true;
        #endregion

        #region Properties

        /// <summary>
        /// Set commands edit these values, save and a successful training write them to the
        /// .parameters file, and load replaces only the ratio, camera number and offset.
        /// </summary>
        private readonly ObjectFinderParameters parameters; // 'working' values from GUI
        /// <summary>
        /// Only ProcessLoad assigns this field; it stays null until a load succeeds, which makes
        /// template_image return an empty string.
        /// </summary>
        private Mat trainedModelImage;
        private readonly Ralvenia.Common.Core.Util.BackgroundExecutor backgroundExecutor;
        /// <summary>
        /// Written from the background action when a run ends; trainstatus reports it as an integer
        /// only while no run is active.
        /// </summary>
        private Ralvenia.Common.Communication.Protocols.PVComm.ErrorCodes trainingStatus;
        /// <summary>
        /// ProcessTrain resets this to false on entry, so a traincancel sent before trainstart has
        /// no effect on the next run.
        /// </summary>
        private bool cancelTraining;

        private string FinderDataFolder
        {
            get
            {
                // Rebuilt on every access from VisionSystem.CacheDirectory, so a change of cache
                // directory moves all template paths at once.
                return Path.Combine(VisionSystem.CacheDirectory, FinderRootFolder);
            }
        }

        #endregion

        public ObjectFinderTrainCommand(ILogService logService, ObmeRel.System.VisionSystem visionSystem)
            : base(logService, visionSystem)
        {
            // Each name here is handled by a case in OnProcessGet, OnProcessSet or both; a
            // property that reaches a switch with no matching case gets
            // Internal_CommandParseError, as with a get of addimage.
            CommandNames = new string[]{
                "cameranumber",
                "coarse_image_reduction_ratio",
                "useoffset",
                "offset", 
                "template_origin",
                "template_image",
                "addimage",
                "trainstart",
                "trainstatus",
                "traincancel",
                "listtemplates",
                "deletetemplate",
                "copytemplate",
                "load",
                "save",
                "showtrainingimage"
            };

            parameters = new ObjectFinderParameters();
            backgroundExecutor = new Ralvenia.Common.Core.Util.BackgroundExecutor(logService);
        }

        #region Public Properties
        /// <summary>
        /// Starts from the base description and replaces it only for the properties listed below,
        /// so unknown names keep whatever text the base class gives.
        /// </summary>
        public override string GetHelpDescription(string property)
        {
            var helpText = base.GetHelpDescription(property);
            switch (property)
            {
                case "cameranumber": helpText = "Gets or sets the camera number associated with the finder training: objectfinderengine.cameranumber {camera}"; break;
                case "coarse_image_reduction_ratio": helpText = "Gets or sets the image reduction ratio used in coarse mode: objectfinderengine.coarse_image_reduction_ratio {ratio}"; break;
                case "useoffset": helpText = "Gets or sets if we apply the offset template position: objectfinderengine.useoffset {1/0}"; break;
                case "offset": helpText = "Gets or sets the offset to apply to the template: objectfinderengine.offset {x} {y} {z} {yaw} {pitch} {roll}"; break;
                case "template_origin": helpText = "Gets the origin of the template: objectfinderengine.template_origin {x} {y} {z} {yaw} {pitch} {roll}"; break;
                case "template_image": helpText = "Gets the template image in byte format: objectfinderengine.template_image"; break;
                case "addimage": helpText = "Add an image to the finder training set: objectfinderengine.addimage {template-name}"; break;
                case "trainstart": helpText = "Start the training on the finder: objectfinderengine.trainstart {template-Name}"; break;
                case "trainstatus": helpText = "Read the training status: objectfinderengine.trainstatus"; break;
                case "traincancel": helpText = "Cancel the current training operation: objectfinderengine.traincancel"; break;
                case "listtemplates": helpText = "List the available templates: objectfinderengine.listtemplates"; break;
                case "deletetemplate": helpText = "Delete the specified template from the object finder engine: objectfinderengine.deletetemplate {template-Name}"; break;
                case "copytemplate": helpText = "Copy the specified template in the classifier engine to a new template name: objectfinderengine.copytemplate {template-Name} {new-template-Name}"; break;
                case "load": helpText = "Load the training data for a specified object finder template: objectfinderengine.load {template-Name}"; break;
                case "save": helpText = "Save the training data for a specified object finder template: objectfinderengine.save {template-Name}"; break;
                case "showtrainingimage": helpText = "Show the training image for a specified object finder template: objectfinderengine.showtrainingimage {template-Name}"; break;
             }
            return helpText;
        }
        #endregion

        #region Command Handling
        /// <summary>
        /// Get handler; trainstart and listtemplates are served here even though they act rather
        /// than read, and trainstart takes the template name in value.
        /// </summary>
        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Creating the Finder folder first lets listtemplates enumerate it without failing on
            // a fresh cache.
            CheckWorkingDirectory();

            // Any property without a case below falls through with this parse error.
            ErrorCodes ret = ErrorCodes.Internal_CommandParseError;
            switch (property)
            {
                case "cameranumber":
                    value = StringUtils.ToString(parameters.CameraNumber);
                    ret = ErrorCodes.NoError;
                    break;
                case "coarse_image_reduction_ratio":
                    value = StringUtils.ToString(parameters.CoarseImageReductionRatio);
                    ret = ErrorCodes.NoError;
                    break;
                case "useoffset":
                    value = parameters.UseOffset ? "1" : "0";
                    ret = ErrorCodes.NoError;
                    break;
                case "offset":
                    var offset = parameters.Offset;
                    // Six space-separated numbers in x y z yaw pitch roll order, the same order
                    // ProcessSetOffset parses.
                    value = StringUtils.ToString(offset.X) + " " +
                        StringUtils.ToString(offset.Y) + " " +
                        StringUtils.ToString(offset.Z) + " " +
                        StringUtils.ToString(offset.Yaw) + " " +
                        StringUtils.ToString(offset.Pitch) + " " +
                        StringUtils.ToString(offset.Roll);
                    ret = ErrorCodes.NoError;
                    break;
                case "template_origin":
                    var origin = parameters.TemplateOrigin;
                    value =
                        StringUtils.ToString(origin.X) + " " +
                        StringUtils.ToString(origin.Y) + " " +
                        StringUtils.ToString(origin.Z) + " " +
                        StringUtils.ToString(origin.Yaw) + " " +
                        StringUtils.ToString(origin.Pitch) + " " +
                        StringUtils.ToString(origin.Roll);
                    ret = ErrorCodes.NoError;
                    break;
                case "template_image":
                    // Encodes the loaded fine template as base64 PNG, or returns an empty string
                    // when nothing has been loaded.
                    value = ConvertMatToBase64String(trainedModelImage);
                    ret = ErrorCodes.NoError;
                    break;
                case "listtemplates":
                    ret = ProcessListTemplates(ref value);
                    break;
                case "trainstart":
                    // Only one training run at a time; the reply carries the numeric parse-error
                    // code while ret keeps its default error.
                    if (backgroundExecutor.IsRunning)
                    {
                        value = StringUtils.ToString((int)ErrorCodes.Internal_CommandParseError);
                        break;
                    }
                    // The lambda copies value into a local because C# does not allow a ref
                    // parameter to be captured by a lambda.
                    string text = value;
                    Action action = () =>
                    {
                        // The result code of the background run is kept for trainstatus to report
                        // after the executor finishes.
                        this.trainingStatus = ProcessTrain(text);
                        return;
                    };
                    // Execute as a background task
                    backgroundExecutor.BeginInvoke(action);
                    // "1" only means the run was queued; completion and its result must be read
                    // with trainstatus.
                    value = "1";
                    ret = ErrorCodes.NoError;
                    break;
                case "trainstatus":
                    // While the executor runs this reports "1"; afterwards it reports the integer
                    // value of the last run's ErrorCodes result.
                    value = backgroundExecutor.IsRunning ? "1" : StringUtils.ToString((int)this.trainingStatus);
                    ret = ErrorCodes.NoError;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Set handler; CheckWorkingDirectory again guarantees the Finder folder before any file
        /// operation below.
        /// </summary>
        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            CheckWorkingDirectory();

            ErrorCodes ret = ErrorCodes.Internal_CommandParseError;
            switch (property)
            {
                case "cameranumber":
                    // ParseParameter converts the text and hands the typed value to the lambda,
                    // which stores it into the working parameters.
                    ret = ParseParameter<int>(iValue =>
                    {
                        this.parameters.CameraNumber = iValue;
                    }, ref value);
                    break;

                case "coarse_image_reduction_ratio":
                    ret = ParseParameter<double>(dValue =>
                    {
                        this.parameters.CoarseImageReductionRatio = dValue;
                    }, ref value);
                    break;

                case "useoffset":
                    ret = ParseParameter<int>(iValue =>
                    {
                        // Any nonzero integer, such as 2 or -1, turns the offset on; only 0 turns
                        // it off.
                        this.parameters.UseOffset = iValue != 0;
                    }, ref value);
                    break;

                case "offset":
                    ret = ProcessSetOffset(value);
                    break;

                case "addimage":
                    ret = ProcessAddImage(value);
                    break;

                case "deletetemplate":
                    ret = ProcessDeleteTemplate(value);
                    break;

                case "copytemplate":
                    ret = ProcessCopyTemplate(value);
                    break;

                case "load":
                    ret = ProcessLoad(value);
                    break;

                case "save":
                    ret = ProcessSave(value);
                    break;

                case "showtrainingimage":
                    ret = ProcessShowTrainingImage(value);
                    break;

                // Only raises the flag; the running pipeline stops at its next CheckForCancel, and
                // the command reports NoError even when no training is active.
                case "traincancel":
                    ret = ErrorCodes.NoError;
                    cancelTraining = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Joins template names with commas, so templates A and B give "A,B" and an empty folder
        /// gives an empty string.
        /// </summary>
        ErrorCodes ProcessListTemplates(ref string value)
        {
            var templateNames = ListTemplates();
            value = string.Join(",", templateNames);
            // Report back to the caller
            return ErrorCodes.NoError;
        }

        ErrorCodes ProcessSetOffset(string value)
        {
            // Expects exactly six doubles in x y z yaw pitch roll order; a decode failure returns
            // its error and leaves the stored offset unchanged.
            var ret = DecodeCommandText<double, double, double, double, double, double>(ref value, out double x, out double y, out double z, out double yaw, out double pitch, out double roll);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            parameters.Offset = new GplTransform(x, y, z, yaw, pitch, roll);
            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Captures one sample for a template; the camera is resolved from parameters.CameraNumber
        /// before the name is parsed, so a bad camera number fails first.
        /// </summary>
        ErrorCodes ProcessAddImage(string value)
        {
            var cameraName = StringUtils.ToString(this.parameters.CameraNumber);
            var ret = GetCamera(ref cameraName, out var camera);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            ret = DecodeCommandText(ref value, out string templateName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }

            // Resolve template training folder
            var trainingFolder = GetTrainingFolder(templateName);
            // Deleting the folder drops earlier samples and the Working log images, so each
            // addimage leaves one fresh capture and GetSampleFileName resolves to
            // TrainingImage_1.jpg.
            FileUtils.DeleteDirectory(trainingFolder);

            Directory.CreateDirectory(trainingFolder);

            var fileName = GetSampleFileName(trainingFolder);
            // Writes the camera's primary image to the sample path; ret is NoError at this point.
            SaveImage(camera, fileName);
            return ret;
        }

        /// <summary>
        /// Removes the template's training folder and both its files; the name is validated first
        /// so nothing outside the Finder folder can be targeted.
        /// </summary>
        ErrorCodes ProcessDeleteTemplate(string value)
        {
            var ret = DecodeCommandText(ref value, out string templateName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }
            // Resolve template training folder
            FileUtils.DeleteDirectory(GetTrainingFolder(templateName));

            // Templates file
            GetTemplateFilePath(templateName, out var templateFile, out var parameterFile);
            // GetTrainingFolder above creates the folder when it is missing before it is deleted;
            // the two files are then removed from beside it.
            FileUtils.DeleteFile(templateFile);
            FileUtils.DeleteFile(parameterFile);

            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Copies a template's training folder and files to a new name; both names are validated,
        /// and the destination must not already appear in the template list.
        /// </summary>
        ErrorCodes ProcessCopyTemplate(string value)
        {
            ErrorCodes ret = DecodeCommandText(ref value, out string templateName, out string templateDestinationName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName) || !IsTemplateNameValid(templateDestinationName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }

            // Verify destination template doesn't already exist
            var templateNames = ListTemplates();
            // The check ignores case, so copying to "part" fails when "Part" exists, and that case
            // returns Internal_FileNotFound.
            if (templateNames.Any(m => string.Compare(m, templateDestinationName, ignoreCase: true) == 0))
            {
                return ErrorCodes.Internal_FileNotFound;
            }

            // Copy training folder
            var sourceTrainingFolder = GetTrainingFolder(templateName);
            var destinationTrainingFolder = GetTrainingFolder(templateDestinationName);
            // GetTrainingFolder has already created the destination folder, so the recursive copy
            // writes into an existing directory.
            FileUtils.CopyFilesRecursively(sourceTrainingFolder, destinationTrainingFolder, recursive: true);

            // Copy training data
            GetTemplateFilePath(templateName, out var sourceTemplateFile, out var sourceParameterFile);
            GetTemplateFilePath(templateDestinationName, out var destinationTemplateFile, out var destinationParameterFile);
            // The .template and .parameters files are copied separately because they live beside
            // the training folder, not inside it.
            FileUtils.CopyFile(sourceTemplateFile, destinationTemplateFile);
            FileUtils.CopyFile(sourceParameterFile, destinationParameterFile);

            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Loads a stored template: reads its parameters and template files, copies three parameter
        /// values into the working set and keeps a clone of the fine template image.
        /// </summary>
        ErrorCodes ProcessLoad(string value)
        {
            var ret = DecodeCommandText(ref value, out string templateName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }
            GetTemplateFilePath(templateName, out var templateFile, out var parameterFile);

            var loaded = ObjectFinderParameters.Load(parameterFile);

            // Transfer working parameter into dialog
            parameters.CoarseImageReductionRatio = loaded.CoarseImageReductionRatio;
            parameters.CameraNumber = loaded.CameraNumber;
            parameters.Offset = loaded.Offset;

            // The previous image is released and cleared first, so a failure while loading the
            // template leaves null rather than the old image.
            trainedModelImage?.Dispose();
            trainedModelImage = null;
            using (var template = ObjectFinderTemplate.Load(templateFile))
            {
                // Cloning lets the image outlive the template, which is disposed when the using
                // block ends.
                trainedModelImage = template.TemplateImageFine.Clone();
                template.Dispose();
            }
            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Writes only the working parameters to Name.parameters; the .template file is written
        /// only by a training run.
        /// </summary>
        ErrorCodes ProcessSave(string value)
        {
            var ret = DecodeCommandText(ref value, out string templateName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }

            GetTemplateFilePath(templateName, out var templateFile, out var parameterFile);

            // Save the parameters
            ObjectFinderParameters.Save(parameters, parameterFile);

            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Replays the first stored sample through the execution manager using a file-based image
        /// extractor bound to the current camera; with no samples it does nothing and still reports
        /// NoError.
        /// </summary>
        private ErrorCodes ProcessShowTrainingImage(string value)
        {
            // Get camera first index or default to command value
            var cameraName = StringUtils.ToString(this.parameters.CameraNumber);
            var ret = GetCamera(ref cameraName, out var camera);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            ret = DecodeCommandText(ref value, out string templateName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }

            // Resolve training images
            var trainingFiles = GetTemplateSampleImages(templateName);
            if (trainingFiles.Any())
            {
                // First picks whichever file Directory.GetFiles returned first.
                string imageFile = trainingFiles.First();
                Func<IImageExtractor> loadImageLambda = () => new ImageExtractorFile(camera, imageFile);
                VisionSystem.ExecutionManager.ExecuteImageOperation(loadImageLambda, int.MaxValue);
            }
            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Runs on the background executor and its return value becomes trainingStatus. Decode and
        /// name errors return at once; inside the try, any exception is logged and the code in ret
        /// at that moment is returned.
        /// </summary>
        private ErrorCodes ProcessTrain(string value)
        {
            cancelTraining = false;
            ErrorCodes ret = DecodeCommandText(ref value, out string templateName);
            if (ret != ErrorCodes.NoError)
            {
                return ret;
            }
            if (!IsTemplateNameValid(templateName))
            {
                return ErrorCodes.Internal_CommandParseError;
            }

            // Exceptions that do not set a specific code, including cancellation from
            // CheckForCancel, end the run with this parse error.
            ret = ErrorCodes.Internal_CommandParseError;

            try
            {
                // Resolve training images
                var trainingFiles = GetTemplateSampleImages(templateName);
                if (!trainingFiles.Any())
                {
                    // Try to grab it ourselves
                    this.ProcessAddImage(templateName);
                    trainingFiles = GetTemplateSampleImages(templateName);
                    if (!trainingFiles.Any())
                    {
                        // No sample even after the capture attempt ends the run with
                        // Internal_ObjectNotFound.
                        ret = ErrorCodes.Internal_ObjectNotFound;
                        throw new InvalidOperationException();
                    }
                }

                //Gets the first image in the list as the template
                var imageFile = trainingFiles.First();

                //Start process for the training model
                CheckForCancel();

                // All Mats start as null so the finally block can dispose whichever ones were
                // created before a failure.
                Mat colorImage = null;
                Mat coarseColorImage = null;
                Mat maskCoarse = null;
                Mat fineColorImage = null;
                Mat maskFine = null;
                try
                {
                    // ImreadModes.Color loads the sample as a three-channel image whatever format
                    // the file holds.
                    colorImage = CvInvoke.Imread(imageFile, ImreadModes.Color); // for the moment we force it to color
                    coarseColorImage = new Mat();
                    // A zero output size makes OpenCV compute it from the factors, so a 1280x960
                    // sample at ratio 0.25 becomes 320x240.
                    CvInvoke.Resize(colorImage, coarseColorImage, new global::System.Drawing.Size(0, 0), parameters.CoarseImageReductionRatio, parameters.CoarseImageReductionRatio, Inter.Lanczos4);
                    OnLogImage(templateName, coarseColorImage, "coarseImage");

                    fineColorImage = new Mat();
                    // No command in this class sets FineImageReductionRatio, so the fine scale
                    // comes from the ObjectFinderParameters instance.
                    CvInvoke.Resize(colorImage, fineColorImage, new global::System.Drawing.Size(0, 0), parameters.FineImageReductionRatio, parameters.FineImageReductionRatio, Inter.Lanczos4);
                    OnLogImage(templateName, fineColorImage, "fineImage");

                    // Segmentation runs on the coarse image only; GetTemplateMask returns a null
                    // mask when it rejects the result, which ends the run with
                    // Internal_CameraImageNotFound.
                    GetTemplateMask(templateName, coarseColorImage, 25, 50, 1, parameters.CoarseSizeM, out maskCoarse, out double[,] hsvArray, out double selectedWidth, out double selectedHeight, out double selectedArea);
                    if (maskCoarse == null)
                    {
                        ret = ErrorCodes.Internal_CameraImageNotFound;
                        throw new InvalidOperationException();
                    }
                    // The coarse mask is replaced by the mask
                    // OpenCVObjectFinderUtils.MinAreaBoundingBoxMask derives from it.
                    maskCoarse = OpenCVObjectFinderUtils.MinAreaBoundingBoxMask(maskCoarse, true);

                    // The fine mask is the coarse mask resized to the fine image and then dilated,
                    // so both scales cover the same object region.
                    maskFine = OpenCVObjectFinderUtils.BinaryMaskResizeWrapper(maskCoarse, fineColorImage.Size);
                    maskFine = OpenCVObjectFinderUtils.MorphWithBorder(maskFine, MorphOp.Dilate, OpenCVObjectFinderUtils.MaskFineDilationKernelSize, ElementShape.Rectangle);

                    OnLogImage(templateName, maskCoarse, "maskCoarse");
                    OnLogImage(templateName, maskFine, "maskFine");

                    // Each scale is cropped to a square around its mask; the returned positions
                    // are the crop offsets used below to move the rotation centers into crop
                    // coordinates.
                    OpenCVObjectFinderUtils.CropImageToSquare(coarseColorImage, maskCoarse, -1, out var hogImageCoarse, out var imageCoarsePosition);
                    OpenCVObjectFinderUtils.CropImageToSquare(fineColorImage, maskFine, -1, out var templateImageFine, out var imageFinePosition);

                    OnLogImage(templateName, hogImageCoarse, "hogImageCoarse");
                    OnLogImage(templateName, templateImageFine, "templateImageFine");

                    // One descriptor is sized from the coarse crop and used for every rotation,
                    // and the same object is stored in the template.
                    var hog = GetHogStructure(hogImageCoarse);
                    var rotatedHogsCoarseAnd = new global::System.Collections.Generic.List<float[]>();
                    var rotatedHogsCoarseOr = new global::System.Collections.Generic.List<float[]>();
                    var angles = new global::System.Collections.Generic.List<double>();

                    using (Mat maskOp = OpenCVObjectFinderUtils.FillMinAreaRectangle(maskCoarse, 255))
                    {
                        OnLogImage(templateName, maskOp, "mask_FillMinAreaRectangleCoarse");

                        // Center of the filled minimum-area rectangle, in coordinates of the whole
                        // coarse image.
                        var minRectCenter = OpenCVObjectFinderUtils.FindGeometricCenter(maskOp);

                        using (Mat finemaskOp = OpenCVObjectFinderUtils.FillMinAreaRectangle(maskFine, 255))
                        {
                            OnLogImage(templateName, finemaskOp, "mask_FillMinAreaRectangleFine");

                            var finerotMaskMinRectCenter = OpenCVObjectFinderUtils.FindGeometricCenter(finemaskOp);

                            // Subtracting the crop offset puts the center in crop coordinates,
                            // e.g. center (80,60) with crop origin (50,30) gives (30,30).
                            var newRotCenterCoarse = new global::System.Drawing.Point(minRectCenter.X - imageCoarsePosition.X, minRectCenter.Y - imageCoarsePosition.Y);
                            var newRotCenterFine = new global::System.Drawing.Point(finerotMaskMinRectCenter.X - imageFinePosition.X, finerotMaskMinRectCenter.Y - imageFinePosition.Y);

                            // Steps of 0.5 from 0 to 359.5 give 720 rotations; angles, the And
                            // list and the Or list gain one entry each per step and stay
                            // index-aligned.
                            for (double angle = 0.0; angle < 360.0; angle += 0.5)
                            {
                                // Checked once per angle, so a cancel takes effect within one
                                // rotation.
                                CheckForCancel();

                                using (Mat rotatedImageCoarse = OpenCVObjectFinderUtils.RotateImage(hogImageCoarse, angle, newRotCenterCoarse, Inter.Lanczos4, Emgu.CV.CvEnum.BorderType.Replicate, new Emgu.CV.Structure.MCvScalar()))
                                {
                                    // Exact equality works because multiples of 0.5 are
                                    // represented exactly in binary floating point; only these
                                    // four rotations are logged.
                                    if (angle == 00.0 || angle == 90.0 || angle == 180.0 || angle == 270.0)
                                    {
                                        // Log filtered image rotation
                                        OnLogImage(templateName, rotatedImageCoarse, $"rotatedImageCoarse_{angle}");
                                    }

                                    // The And list holds the features computed with useColor true
                                    // and the Or list those computed with useColor false.
                                    var currentHogValuesAnd = OpenCVObjectFinderUtils.ComputeHogFeatures(rotatedImageCoarse, hog, useColor: true);
                                    var currentHogValuesOr = OpenCVObjectFinderUtils.ComputeHogFeatures(rotatedImageCoarse, hog, useColor: false);

                                    rotatedHogsCoarseAnd.Add(currentHogValuesAnd);
                                    rotatedHogsCoarseOr.Add(currentHogValuesOr);
                                }
                                angles.Add(angle);
                            }

                            // The template bundles both crops, their offsets and centers, the
                            // coarse mask, color statistics, sizes and all rotated features with
                            // both reduction ratios.
                            var template = new ObjectFinderTemplate(templateName, parameters.CameraNumber,
                                 hogImageCoarse, templateImageFine,
                                 imageCoarsePosition, imageFinePosition,
                                 minRectCenter, finerotMaskMinRectCenter,
                                 maskCoarse, hsvArray, selectedArea, selectedWidth, selectedHeight,
                                 angles.ToArray(), hog, rotatedHogsCoarseAnd, rotatedHogsCoarseOr,
                                 parameters.CoarseImageReductionRatio, parameters.FineImageReductionRatio
                                );

                            // Compute location of defined template origin to apply
                            var templateOriginXPixels = minRectCenter.X / parameters.CoarseImageReductionRatio;
                            // Converts the coarse center back to full-image pixels and flips Y
                            // from the bottom, e.g. ratio 0.25, center (80,60), height 960 gives X
                            // 320 and Y 720.
                            var templateOriginYPixels = (colorImage.Height - (minRectCenter.Y / parameters.CoarseImageReductionRatio));
                            parameters.TemplateOrigin = new GplTransform( templateOriginXPixels, templateOriginYPixels, 0.0);

                            // Save the trained template
                            GetTemplateFilePath(templateName, out var templateFileName, out var parameterFile);
                            // Saving under the same name overwrites any earlier template and
                            // parameters for it.
                            ObjectFinderTemplate.Save(template, templateFileName);

                            // Save the parameters
                            ObjectFinderParameters.Save(parameters, parameterFile);
                        }
                    }
                }
                finally
                {
                    // Runs on success, failure and cancel alike, releasing the Mats held in these
                    // variables.
                    colorImage?.Dispose();
                    coarseColorImage?.Dispose();
                    maskCoarse?.Dispose();
                    fineColorImage?.Dispose();
                    maskFine?.Dispose();
                }

                // Report back to the caller
                ret = ErrorCodes.NoError;
            }
            catch (Exception ex)
            {
                // Any exception, including a cancel, is logged and the run returns the code
                // already in ret.
                Log(ex);
            }
            return ret;
        }

        /// <summary>
        /// Segments the coarse image and accepts only a clean single object; on any rejection all
        /// outputs keep their null or zero defaults, which ProcessTrain treats as a failed
        /// training.
        /// </summary>
        private void GetTemplateMask(string templateName, Mat colorImage, int threshold1, int threshold2, int minSamples, double sizeM, out Mat selectedMask, out double[,] hsvArray, out double selectedWidth, out double selectedHeight, out double selectedArea)
        {
            selectedMask = null;
            selectedWidth = 0;
            selectedHeight = 0;
            selectedArea = 0;
            hsvArray = null;

            bool useColor = true;
            // The empty template list and cancel callback are passed through, so a traincancel can
            // abort segmentation and every intermediate image is written to the template's Working
            // folder.
            OpenCVObjectFinderUtils.GetObjectMasks(colorImage, threshold1, threshold2, minSamples, sizeM, breakUpLargeBlobs: false,
                new global::System.Collections.Generic.List<ObjectFinderTemplate>(), -1,
                useColor,
                this.CheckForCancel,
                (Mat mat, string imageName) =>
                {
                    OnLogImage(templateName, mat, imageName);
                },
                out Mat[] masks, out double[] selectedAreas, out double[] selectedWidths, out double[] selectedHeights, out var hsvCentralPixelStats, out bool[] badAreas, false);
            // No blob found leaves selectedMask null.
            if (masks.Length == 0)
            {
                return;
            }

            // Check for double balls such as corners with imperfect edges so that we
            // have a portion of each at the center. If so, we end up with two independent balls
            // and need to get rid of the bad(double) one
            if (masks.Length > 1)
            {
                var mask1Count = CvInvoke.CountNonZero(masks[0]);
                var mask2Count = CvInvoke.CountNonZero(masks[1]);
                // A second blob larger than a quarter of the first rejects the result, e.g. 1200
                // against 4000 pixels fails while 900 passes.
                if (mask2Count > mask1Count / 4)
                {
                    return;
                }
            }

            // A first mask flagged in badAreas is rejected even when it is the only one.
            var selectedBadArea = badAreas.First();
            if (selectedBadArea)
            {
                // Bad area size
                return;
            }

            //Get the big contour mask as the template mask           
            selectedMask = masks.First();
            // The output arrays are parallel, so index 0 of each describes the same first mask.
            hsvArray = hsvCentralPixelStats.First();
            selectedWidth = selectedWidths.First();
            selectedHeight = selectedHeights.First();
            selectedArea = selectedAreas.First();
        }

        /// <summary>
        /// Builds the HOG descriptor for a crop, treating the object as 10 pixels smaller than the
        /// crop in each dimension.
        /// </summary>
        private HogDescriptorEx GetHogStructure(Mat image)
        {
            var row = image.Rows;
            var col = image.Cols;

            var rowObj = row - 10;
            var colObj = col - 10;

            ComputeHogParameters(row, col, rowObj, colObj,
                out var winSize, out var blockSize, out var blockStride, out var cellSize, out var nBins);

            return new HogDescriptorEx(winSize, blockSize, blockStride, cellSize, nBins);
        }

        /// <summary>
        /// Example for a 64-row, 80-column crop: object 54x70, cell 9, block 18, stride 9, width
        /// trimmed 70 to 63, height kept 54 then widened to 63, giving a 63x63 window with 6 bins.
        /// </summary>
        private void ComputeHogParameters(int row, int col, int rowObj, int colObj,
            out global::System.Drawing.Size winSize,
            out global::System.Drawing.Size blockSize,
            out global::System.Drawing.Size blockStride,
            out global::System.Drawing.Size cellSize,
            out int nbins)
        {
            var minCellSizeInPixels = 4;
            // Integer division by six with a floor of 4 pixels, so a 20-pixel object side still
            // gets 4-pixel cells.
            var cellSizeInPixels = Math.Max(Math.Min(rowObj, colObj) / 6, minCellSizeInPixels);
            cellSize = new global::System.Drawing.Size(cellSizeInPixels, cellSizeInPixels);

            // Blocks are two cells wide and the stride is one cell, so neighbouring blocks overlap
            // by half.
            var blockSizeInPixels = 2 * cellSizeInPixels;
            blockSize = new global::System.Drawing.Size(blockSizeInPixels, blockSizeInPixels);

            blockStride = new global::System.Drawing.Size(blockSize.Width / 2, blockSize.Height / 2);

            winSize = new global::System.Drawing.Size(colObj, rowObj);
            // Trimming these remainders makes window minus block a whole number of strides; adding
            // one more stride below keeps that true.
            int colShift = (winSize.Width - blockSize.Width) % blockStride.Width;
            int rowShift = (winSize.Height - blockSize.Height) % blockStride.Height;
            winSize = new global::System.Drawing.Size(winSize.Width - colShift, winSize.Height - rowShift);

            int rowTrial = winSize.Height;
            int colTrial = winSize.Width;
            // The width test compares against row and the height test against col, exactly as
            // written; a side grows by one stride only when the test passes.
            if (winSize.Width + blockStride.Width <= row)
            {
                colTrial = winSize.Width + blockStride.Width;
            }
            if (winSize.Height + blockStride.Height <= col)
            {
                rowTrial = winSize.Height + blockStride.Height;
            }
            winSize = new global::System.Drawing.Size(colTrial, rowTrial);
            nbins = 6;

        }

        /// <summary>
        /// Saves the camera's current primary image to the given path.
        /// </summary>
        private void SaveImage(CameraDevice camera, string file)
        {
            camera.PrimaryImage.SaveToFile(file);
        }

        /// <summary>
        /// Rejects empty names and names with invalid file-name characters, then requires that the
        /// name survive path normalization unchanged as the last path segment.
        /// </summary>
        private bool IsTemplateNameValid(string templateName)
        {
            if (string.IsNullOrWhiteSpace(templateName) || templateName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            var fullPath = Path.GetFullPath(Path.Combine(FinderDataFolder, templateName));
            // A name such as ".." contains no invalid characters but normalizes to the parent
            // folder, so its file name no longer matches and it is rejected.
            return string.Equals(Path.GetFileName(fullPath), templateName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Creates the folder as a side effect, so even reads through this method leave an empty
        /// template folder behind.
        /// </summary>
        string GetTrainingFolder(string templateName)
        {
            var trainingFolder = Path.Combine(FinderDataFolder, templateName);
            if (!Directory.Exists(trainingFolder))
            {
                Directory.CreateDirectory(trainingFolder);
            }
            return trainingFolder;
        }

        void GetTemplateFilePath(string templateName, out string templateFile, out string parameterFile)
        {
            // Both files sit directly in the Finder folder, next to the training folder of the
            // same name.
            templateFile = Path.Combine(FinderDataFolder, templateName + ".template");
            parameterFile = Path.Combine(FinderDataFolder, templateName + ".parameters");
        }

        void CheckWorkingDirectory()
        {
            // Create the container folder if it doesn't already exist
            if (!Directory.Exists(FinderDataFolder))
            {
                Directory.CreateDirectory(FinderDataFolder);
            }
        }

        /// <summary>
        /// Returns the first unused sample path, e.g. with TrainingImage_1.jpg and
        /// TrainingImage_2.jpg present it returns TrainingImage_3.jpg.
        /// </summary>
        string GetSampleFileName(string folder)
        {
            var nextSampleNumber = 1;
            var nextSampleName = string.Format(SampleFileNamePattern, nextSampleNumber) + SampleFileExtension;
            var nextSampleFilename = Path.Combine(folder, nextSampleName);
            while (File.Exists(nextSampleFilename))
            {
                nextSampleNumber++;
                nextSampleName = string.Format(SampleFileNamePattern, nextSampleNumber) + SampleFileExtension;
                nextSampleFilename = Path.Combine(folder, nextSampleName);
            }

            return nextSampleFilename;
        }

        string[] GetTemplateSampleImages(string templateName)
        {
            var trainingFolder = GetTrainingFolder(templateName);
            // Matches files such as TrainingImage_1.jpg inside the template's training folder.
            var samplePattern = SampleFileNameBase + "*" + SampleFileExtension;
            var files = Directory.GetFiles(trainingFolder, samplePattern);
            return files;
        }

        /// <summary>
        /// Working holds the debug images written by OnLogImage during training.
        /// </summary>
        string GetWorkingFolder(string templateName)
        {
            var trainingFolder = GetTrainingFolder(templateName);
            var workingFolder = Path.Combine(trainingFolder, "Working");
            if (!Directory.Exists(workingFolder))
            {
                Directory.CreateDirectory(workingFolder);
            }
            return workingFolder;
        }

        string GetWorkingFileName(string templateName, string fileBaseName)
        {
            var workingFolder = GetWorkingFolder(templateName);
            // Debug images get the .jpg extension and overwrite same-named files from earlier
            // runs.
            var fileName = Path.Combine(workingFolder, fileBaseName) + SampleFileExtension;
            return fileName;
        }

        string[] ListTemplates()
        {
            // Names come from .template files only; names starting with "@" are skipped,
            // everything from the first dot on is removed so "a.b.template" becomes "a", and
            // Distinct merges repeats.
            var templateNames = Directory.GetFiles(FinderDataFolder, "*.template")
                .Select(f => Path.GetFileName(f))
                .Where(f => !f.StartsWith("@"))
                .Select(name =>
                {
                    // Strip off extension from the filename
                    var index = name.IndexOf('.');
                    if (index == -1)
                    {
                        return name;
                    }

                    // return basemane
                    return name.Substring(0, index);
                })
                .Distinct();

            return templateNames.ToArray();
        }



        /// <summary>
        /// Returns an empty string for a null Mat, otherwise the PNG encoding of the image as
        /// base64.
        /// </summary>
        static string ConvertMatToBase64String(Mat mat)
        {
            // Convert Mat to PNG
            byte[] imageBytes;
            if (mat == null)
            {
                return string.Empty;
            }
            using (VectorOfByte vector = new VectorOfByte())
            {
                // Encode the Mat to PNG format and store it in the VectorOfByte
                CvInvoke.Imencode(".png", mat, vector);
                // Convert VectorOfByte to byte array
                imageBytes = vector.ToArray();
            }

            // Convert byte array to base64 string
            string base64String = global::System.Convert.ToBase64String(imageBytes);
            return base64String;
        }

        /// <summary>
        /// Writes an intermediate image to the template's Working folder under the given name,
        /// replacing any earlier file.
        /// </summary>
        private void OnLogImage(string templateName, Mat image, string imageName)
        {
            var workingFileName = GetWorkingFileName(templateName, imageName);
            image.Save(workingFileName);
        }

        /// <summary>
        /// Throwing here unwinds ProcessTrain to its catch, so cancellation reuses the normal
        /// failure path and reports the default error code.
        /// </summary>
        void CheckForCancel()
        {
            if (cancelTraining)
            {
                throw new InvalidOperationException();
            }
        }
        #endregion
    }
}
