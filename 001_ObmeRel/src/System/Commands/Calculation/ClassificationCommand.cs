/*
 * Trains and manages image classifiers through a named-property command interface. Get and set
 * requests either read or change the sampling options held in one ClassifierParameters object, or
 * act on per-model sample folders and XML files under a "Classifier" folder in the vision system's
 * cache directory. Captured frames are saved as numbered JPEG samples per model and class.
 * Training runs on a background executor: it rebuilds working folders of cropped, augmented
 * variants, extracts HOG features (optionally per colour channel and with a SIFT summary),
 * optionally applies PCA, trains a linear SVM and writes the model, parameter and PCA files. The
 * command thread and the training thread share the cancel flag and the training status.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Features2D;
using Emgu.CV.ML;
using Emgu.CV.ML.MlEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ObmeRel.System.Commands.Calculation
{
    /// <summary>
    /// The classifier engine. It computes the space of classification corresponding to a configured ROI
    /// from positive and negative sample images, and saves the trained model.
    /// </summary>
    internal class ClassificationCommand : PropertyQueryCommandBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logService">The logger.</param>
        /// <param name="visionSystem">The vision system.</param>
        public ClassificationCommand(ILogService logService, VisionSystem visionSystem)
            : base(logService, visionSystem)
        {
            // Both OnProcessGet and OnProcessSet dispatch on these strings, but each name is
            // handled by only one or both of them: trainstart, trainstatus, listmodels and the two
            // folder queries are gets, while load, clear, deletemodel, copymodel, traincancel and
            // the two add-image commands are sets.
            CommandNames = new string[]
            {
                "cameranumber",
                "roi_x",
                "roi_y",
                "roi_height",
                "roi_width",
                "image_scale_percent",
                "contextpercent",
                "usecolor",
                "usepca",
                "usesift",
                "load",
                "clear",
                "listmodels",
                "deletemodel",
                "copymodel",
                "addpositiveimage",
                "addnegativeimage",
                "trainstart",
                "trainstatus",
                "traincancel",
                "positivetrainingfolder",
                "negativetrainingfolder"
            };

            // One parameter set lives for the whole command object. Property sets, load and every
            // training run read or overwrite this same instance.
            this.parameters = new ClassifierParameters();
            // The executor runs training off the command thread, and its IsRunning flag is what
            // trainstart and trainstatus test.
            this.backgroundExecutor = new BackgroundExecutor(logService);
        }

        /// <summary>
        /// Gets the help description for a property.
        /// </summary>
        public override string GetHelpDescription(string property)
        {
            // Starting from the base text means any property not matched below keeps the base
            // class description.
            string result = base.GetHelpDescription(property);

            switch(property)
            {
                case "cameranumber":
                    result = "Gets or sets the camera number associated with the classifier training: classifierengine.cameranumber {camera}";
                    break;

                case "roi_x":
                    result = "Gets or sets the region of interest center X position for classifier training: classifierengine.roi_x {x}";
                    break;

                case "roi_y":
                    result = "Gets or sets the region of interest center Y position for classifier training: classifierengine.roi_y {y}";
                    break;

                case "roi_height":
                    result = "Gets or sets the region of interest height for classifier training: classifierengine.roi_height {height}";
                    break;

                case "roi_width":
                    result = "Gets or sets the region of interest width for classifier training: classifierengine.roi_width {width}";
                    break;

                case "image_scale_percent":
                    result = "Gets or sets the image scaling percentage for the classifier training: classifierengine.image_scale_percent {percent}";
                    break;

                case "contextpercent":
                    result = "Gets or sets the context percentage classification training: classifierengine.contextpercent {1-100}";
                    break;

                case "usecolor":
                    result = "Gets or sets if we process color images for classification training: classifierengine.usecolor {1 or 0}";
                    break;

                case "usepca":
                    result = "Gets or sets if the classification training applies PCA: classifierengine.usepca {1 or 0}";
                    break;

                case "usesift":
                    result = "Gets or sets if the classification training applies SIFT: classifierengine.usesift {1 or 0}";
                    break;

                case "load":
                    result = "Load the training data for a specified classifier model: classifierengine.load {modelName}";
                    break;

                case "clear":
                    result = "Clear all images for a specified camera for classification training: classifierengine.clear {modelName}";
                    break;

                case "listmodels":
                    result = "List the available models in the classifier engine: classifierengine.listmodels";
                    break;

                case "deletemodel":
                    result = "Delete the specified model from the classifier engine: classifierengine.deletemodel {modelName}";
                    break;

                case "copymodel":
                    result = "Copy the specified model in the classifier engine to a new model name: classifierengine.copymodel {modelName} {newModelName}";
                    break;

                case "addpositiveimage":
                    result = "Add an image from a camera to the image store for positive classification training: classifierengine.addpositiveimage {modelName} ";
                    break;

                case "addnegativeimage":
                    result = "Add an image from a camera to the image store for negative classification training: classifierengine.addnegativeimage {modelName} ";
                    break;

                case "trainstart":
                    result = "Start the training on the data set and save the data into the specified file: classifierengine.trainstart {modelName}";
                    break;

                case "trainstatus":
                    result = "Read the training status: classifierengine.trainstatus";
                    break;

                case "traincancel":
                    result = "Cancel the current training operation: classifierengine.traincancel";
                    break;

                case "positivetrainingfolder":
                    result = "Read the positive sample working folder location for access over FTP: classifierengine.positivetrainingfolder {modelName}";
                    break;

                case "negativetrainingfolder":
                    result = "Read the negative sample working folder location for access over FTP: classifierengine.negativetrainingfolder {modelName}";
                    break;
            }

            return result;
        }
        /// <summary>
        /// Answers read requests. Besides plain parameter reads, it starts a background training
        /// run and reports its status.
        /// </summary>
        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // The data folder must exist before listmodels enumerates it, because
            // Directory.GetFiles throws on a missing directory.
            this.CheckWorkingDirectory();

            var result = ErrorCodes.None;

            switch(property)
            {
                case "cameranumber":
                    value = StringUtils.ToString(this.parameters.CameraNumber);
                    result = ErrorCodes.None;
                    break;

                case "roi_x":
                    value = StringUtils.ToString(this.parameters.RoiX);
                    result = ErrorCodes.None;
                    break;

                case "roi_y":
                    value = StringUtils.ToString(this.parameters.RoiY);
                    result = ErrorCodes.None;
                    break;

                case "roi_width":
                    value = StringUtils.ToString(this.parameters.RoiWidth);
                    result = ErrorCodes.None;
                    break;

                case "roi_height":
                    value = StringUtils.ToString(this.parameters.RoiHeight);
                    result = ErrorCodes.None;
                    break;

                case "image_scale_percent":
                    value = StringUtils.ToString(this.parameters.ImageScalePercent);
                    result = ErrorCodes.None;
                    break;

                case "contextpercent":
                    // The result keeps its initial ErrorCodes.None for this case and the two flag
                    // cases that follow.
                    value = StringUtils.ToString(this.parameters.ContextPercent);
                    break;

                case "usecolor":
                    // Boolean options are reported as 1 or 0, the same encoding that OnProcessSet
                    // accepts, where any nonzero value means true.
                    int icolor = (this.parameters.UseColor == true) ? 1 : 0;
                    value = StringUtils.ToString(icolor);
                    break;

                case "usepca":
                    int ipca = (this.parameters.UsePCA == true) ? 1 : 0;
                    value = StringUtils.ToString(ipca);
                    break;

                case "usesift":
                    int isift = (this.parameters.UseSift == true) ? 1 : 0;
                    value = StringUtils.ToString(isift);
                    break;

                case "listmodels":
                    result = this.ProcessListModels(ref value);
                    break;

                case "trainstart":
                    // Only one training run may be active; a second trainstart while the executor
                    // is busy is refused instead of queued.
                    if(this.backgroundExecutor.IsRunning == false)
                    {
                        // A ref parameter cannot be captured by a lambda, so the model name text
                        // is copied to a local before value is overwritten with the reply.
                        string modelName = value;
                        Action background = () =>
                        {
                            // The outcome of the run is kept in a field, so a later trainstatus
                            // query can report it after the background work ends.
                            this.trainingStatus = this.ProcessTrain(modelName);
                        };

                        this.backgroundExecutor.BeginInvoke(background);
                        // The reply "1" means the run was started, so it matches what trainstatus
                        // reports while the run is in progress.
                        value = "1";
                    }
                    else
                    {
                        // When busy, the refusal is encoded in the reply text as the numeric error
                        // code, while the method itself still returns ErrorCodes.None.
                        value = StringUtils.ToString((int)ErrorCodes.UnknownCommandOrProperty);
                    }
                    break;

                case "trainstatus":
                    // While running, the status is "1". Afterwards it is the integer value of the
                    // ErrorCodes that ProcessTrain returned, so a finished run and a running one
                    // are told apart only by comparing with that value.
                    value = this.backgroundExecutor.IsRunning ? 
                        "1" : 
                        StringUtils.ToString((int)this.trainingStatus);
                    break;

                case "positivetrainingfolder":
                    result = this.ProcessTrainingFolder(true, ref value);
                    break;

                case "negativetrainingfolder":
                    result = this.ProcessTrainingFolder(false, ref value);
                    break;

                default:
                    result = ErrorCodes.UnknownCommandOrProperty;
                    break;
            }

            return result;
        }
        /// <summary>
        /// Handles write requests: parameter updates and model and sample management commands.
        /// </summary>
        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            this.CheckWorkingDirectory();

            // Property names with no case below fall through to this value.
            ErrorCodes result = ErrorCodes.UnknownCommandOrProperty;

            switch(property)
            {
                case "cameranumber":
                    // ParseParameter converts the text and hands the typed value to the lambda,
                    // which stores it in the shared parameter set.
                    result = this.ParseParameter<int>(iValue =>
                    {
                        this.parameters.CameraNumber = iValue;
                    }, ref value);
                    break;

                case "roi_x":
                    result = this.ParseParameter<double>(iValue =>
                    {
                        this.parameters.RoiX = iValue;
                    }, ref value);

                    result = ErrorCodes.None;
                    break;

                case "roi_y":
                    result = this.ParseParameter<double>(iValue =>
                    {
                        this.parameters.RoiY = iValue;
                    }, ref value);

                    result = ErrorCodes.None;
                    break;

                case "roi_width":
                    result = this.ParseParameter<double>(iValue =>
                    {
                        this.parameters.RoiWidth = iValue;
                    }, ref value);

                    result = ErrorCodes.None;
                    break;

                case "roi_height":
                    result = this.ParseParameter<double>(iValue =>
                    {
                        this.parameters.RoiHeight = iValue;
                    }, ref value);

                    result = ErrorCodes.None;
                    break;

                case "image_scale_percent":
                    result = this.ParseParameter<int>(iValue =>
                    {
                        this.parameters.ImageScalePercent = iValue;
                    }, ref value);
                    break;

                case "contextpercent":
                    result = this.ParseParameter<int>(iValue =>
                    {
                        this.parameters.ContextPercent = iValue;
                    }, ref value);
                    break;

                case "usecolor":
                    result = this.ParseParameter<int>(iValue =>
                    {
                        // Zero clears the flag and any other integer sets it, so "2" also enables
                        // colour processing.
                        this.parameters.UseColor = (iValue == 0) ? false : true;
                    }, ref value);
                    break;

                case "usepca":
                    result = this.ParseParameter<int>(iValue =>
                    {
                        this.parameters.UsePCA = (iValue == 0) ? false : true;
                    }, ref value);
                    break;

                case "usesift":
                    result = this.ParseParameter<int>(iValue =>
                    {
                        this.parameters.UseSift = (iValue == 0) ? false : true;
                    }, ref value);
                    break;

                case "load":
                    result = this.ProcessLoad(value);
                    break;

                case "clear":
                    result = this.ProcessClear(value);
                    break;

                case "deletemodel":
                    result = this.ProcessDeleteModel(value);
                    break;

                case "copymodel":
                    result = this.ProcessCopyModel(value);
                    break;

                case "traincancel":
                    result = ErrorCodes.None;
                    // The flag is only observed at CheckForCancel checkpoints in the training
                    // thread. ProcessTrain clears it when a run begins, so a cancel sent before
                    // trainstart is discarded. The reply is None whether or not a run is active.
                    this.cancelTraining = true;
                    break;

                case "addpositiveimage":
                    // The boolean picks the Positive or Negative sample folder for the captured
                    // frame.
                    result = this.ProcessAddImage(value, true);
                    break;

                case "addnegativeimage":
                    result = this.ProcessAddImage(value, false);
                    break;
            }

            return result;
        }
        private ErrorCodes ProcessListModels(ref string value)
        {
            // With no saved models the reply is an empty string.
            var names = this.ListModels();
            value = string.Join(",", names);

            return ErrorCodes.None;
        }
        private ErrorCodes ProcessTrainingFolder(bool isPositive, ref string value)
        {
            // The request text is decoded into a model name, and that name is checked before any
            // path is built from it.
            var result = this.DecodeCommandText(ref value, out string modelName);

            if(result == ErrorCodes.None && this.IsValidModelName(modelName) == false)
            {
                result = ErrorCodes.CommandParameterError;
            }

            if(result == ErrorCodes.None)
            {
                var folder = GetTrainingFolder(isPositive, modelName);

                // strip the first part of the path, it will be mapped by FTP
                string rootFolder = this.VisionSystem.RootDirectory;
                // The reply is the folder path relative to the vision system root, for an FTP
                // client whose root maps there. Substring just drops as many leading characters as
                // RootDirectory has, so it relies on the cache folder lying under that root. For
                // example, root "R" and folder "R\Cache\Classifier\A\Positive" give
                // "Cache\Classifier\A\Positive\" after the two adjustments below.
                value = folder.Substring(rootFolder.Length);

                // A leading separator is removed, so the reply is relative whether or not
                // RootDirectory ended with one.
                if(value.StartsWith("\\"))
                {
                    value = value.Substring(1);
                }

                // A trailing separator is always added so the client receives the path in folder
                // form.
                if(value.EndsWith("\\") == false)
                {
                    value = value + "\\";
                }
            }

            return result;
        }
        private ErrorCodes ProcessTrain(string value)
        {
            // Clearing the flag first keeps a traincancel from an earlier run from aborting this
            // one.
            this.cancelTraining = false;

            // The camera is chosen by the stored CameraNumber, not by the request. GetCamera takes
            // that number as text by reference.
            string cameraText = StringUtils.ToString(this.parameters.CameraNumber);
            var result = this.GetCamera(ref cameraText, out CameraDevice camera);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            result = this.DecodeCommandText(ref value, out string modelName);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            if(this.IsValidModelName(modelName) == false)
            {
                return ErrorCodes.CommandParameterError;
            }

            // The result stays a failure unless the SVM trains and all files are written. A thrown
            // exception, including a cancel, therefore leaves this value as the reported status.
            result = ErrorCodes.UnknownCommandOrProperty;

            var positiveImageFolder = GetTrainingFolder(true, modelName);
            var negativeImageFolder = GetTrainingFolder(false, modelName);
            var positiveWorkingFolder = GetWorkingFolder(true, modelName);
            var negativeWorkingFolder = GetWorkingFolder(false, modelName);
            // The working folders are wiped and recreated so that augmented images from an earlier
            // run cannot mix into this one's feature sets.
            FileUtils.DeleteDirectory(positiveWorkingFolder);
            FileUtils.DeleteDirectory(negativeWorkingFolder);
            Directory.CreateDirectory(positiveWorkingFolder);
            Directory.CreateDirectory(negativeWorkingFolder);

            // These are declared outside the try block so the finally block can dispose whichever
            // of them were created before a failure or cancel.
            HogDescriptorEx hogDescriptor = null;
            SVM classifier = null;
            Matrix<float> positiveFeatures = null;
            Matrix<float> negativeFeatures = null;
            Matrix<float> trainingMatrix = null;
            Matrix<int> trainingLabels = null;
            Mat mean = null;
            Mat eigenvectors = null;
            Mat projectedPositiveFeatures = null;
            Mat projectedNegativeFeatures = null;

            try
            {
                // The resize and crop geometry comes from the camera's current primary image and
                // the stored parameters, and is then applied to every stored sample file.
                this.parameters.CalculateSamplingParameters(camera.PrimaryImage, out int yResize, out int xResize, out int roiHeight, out int roiWidth, out int rowCropStart, out int rowCropEnd, out int columnCropStart, out int columnCropEnd);

                // The crop window is the ROI with its context in the frame resized by the scale
                // percentage.
                var postiveSampleFiles = this.GenerateTrainingImages(yResize, xResize, rowCropStart, rowCropEnd, columnCropStart, columnCropEnd, positiveWorkingFolder, positiveImageFolder);
                // Negative samples use the same geometry as positives, so both classes yield crops
                // of equal size and feature rows of equal length.
                var negativeSampleFiles = this.GenerateTrainingImages(yResize, xResize, rowCropStart, rowCropEnd, columnCropStart, columnCropEnd, negativeWorkingFolder, negativeImageFolder);

                this.parameters.GenerateDescriptor(camera.PrimaryImage, out hogDescriptor);

                // Each generated image file becomes one feature row, positives and negatives in
                // separate matrices.
                positiveFeatures = this.ComputeFeatures(hogDescriptor, postiveSampleFiles);
                negativeFeatures = this.ComputeFeatures(hogDescriptor, negativeSampleFiles);
                // VConcat needs equal column counts, so the width is taken from the positive
                // matrix and the negative rows must match it.
                trainingMatrix = new Matrix<float>(positiveFeatures.Rows + negativeFeatures.Rows, positiveFeatures.Cols);
                CvInvoke.VConcat(positiveFeatures, negativeFeatures, trainingMatrix);

                if(this.parameters.UsePCA == true)
                {
                    mean = new Mat();
                    eigenvectors = new Mat();
                    // PCA runs over positives and negatives together and keeps enough components
                    // to cover 95% of the variance. The mean and eigenvectors are kept so they can
                    // be saved for projecting samples later.
                    CvInvoke.PCACompute(trainingMatrix, mean, eigenvectors, 0.95);

                    // Cancel is checked between the expensive PCA steps, so a cancel request is
                    // honoured without waiting for the whole projection.
                    this.CheckForCancel();

                    projectedPositiveFeatures = new Mat();
                    CvInvoke.PCAProject(positiveFeatures, mean, eigenvectors, projectedPositiveFeatures);

                    this.CheckForCancel();

                    projectedNegativeFeatures = new Mat();
                    CvInvoke.PCAProject(negativeFeatures, mean, eigenvectors, projectedNegativeFeatures);

                    this.CheckForCancel();

                    // The unprojected matrix is released before being replaced by the concatenated
                    // projected rows, which have as many columns as retained components.
                    trainingMatrix.Dispose();
                    trainingMatrix = new Matrix<float>(projectedPositiveFeatures.Rows + projectedNegativeFeatures.Rows, projectedPositiveFeatures.Cols);
                    CvInvoke.VConcat(projectedPositiveFeatures, projectedNegativeFeatures, trainingMatrix);
                }

                // Labels follow the VConcat order: the first positiveFeatures.Rows rows are 1 and
                // the rest 0. For example, 3 positive and 2 negative source images give 36 and 24
                // rows (12 variants each), so rows 0 to 35 get 1 and rows 36 to 59 get 0.
                int[,] labels = new int[trainingMatrix.Rows, 1];
                for(int i = 0; i < trainingMatrix.Rows; i++)
                {
                    labels[i, 0] = (i < positiveFeatures.Rows) ? 1 : 0;
                }

                trainingLabels = new Matrix<int>(labels);

                // create the classifier
                classifier = new SVM();
                // The classifier is a C-support-vector classifier with a linear kernel. Other SVM
                // settings are left at the library's defaults.
                classifier.Type = SVM.SvmType.CSvc;
                classifier.SetKernel(SVM.SvmKernelType.Linear);

                // If Train reports failure, nothing is written and the run ends with the preset
                // failure code.
                if(classifier.Train(trainingMatrix, DataLayoutType.RowSample, trainingLabels) == true)
                {
                    this.GetModelFiles(modelName, out string modelFile, out string parameterFile, out string pcaFile);

                    if(this.parameters.UsePCA == true)
                    {
                        // The PCA file is written only when PCA was used. Its entries are named
                        // "mean" and "eigenvector", and whatever reads it must use those keys.
                        using(FileStorage storage = new FileStorage(pcaFile, FileStorage.Mode.Write))
                        {
                            storage.Write(mean, "mean");
                            storage.Write(eigenvectors, "eigenvector");
                        }
                    }

                    // The model goes to modelName.xml and the parameters to
                    // modelName.parameters.xml, so a later load can restore the settings that
                    // produced this model.
                    classifier.Save(modelFile);
                    this.parameters.SaveParameters(parameterFile);

                    result = ErrorCodes.None;
                }
            }
            catch(Exception ex)
            {
                // Errors are logged rather than returned. The status remains the preset failure
                // code, and this covers a cancel, a missing sample folder and an undersized crop
                // alike.
                this.Log(ex);
            }
            finally
            {
                // The HOG descriptor's inner object is disposed through its Descriptor property,
                // and each disposal is null-checked because a failure may occur before any of
                // these were created.
                hogDescriptor?.Descriptor?.Dispose();
                classifier?.Dispose();
                positiveFeatures?.Dispose();
                negativeFeatures?.Dispose();
                trainingMatrix?.Dispose();
                trainingLabels?.Dispose();
                mean?.Dispose();
                eigenvectors?.Dispose();
                projectedPositiveFeatures?.Dispose();
                projectedNegativeFeatures?.Dispose();
            }

            return result;
        }
        /// <summary>
        /// Only the saved parameters are restored into the shared parameter set; the model and PCA
        /// files are not opened here.
        /// </summary>
        private ErrorCodes ProcessLoad(string value)
        {
            var result = this.DecodeCommandText(ref value, out string modelName);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            if(this.IsValidModelName(modelName) == false)
            {
                return ErrorCodes.CommandParameterError;
            }

            this.GetModelFiles(modelName, out _, out string parameterFileName, out _);
            // A missing or unreadable parameter file is reported as UnknownCommandOrProperty.
            if(this.parameters.LoadParameters(parameterFileName) == false)
            {
                return ErrorCodes.UnknownCommandOrProperty;
            }

            return ErrorCodes.None;
        }
        /// <summary>
        /// Deletes only the captured sample folders of both classes. Working folders and saved
        /// model files remain.
        /// </summary>
        private ErrorCodes ProcessClear(string value)
        {
            var result = this.DecodeCommandText(ref value, out string modelName);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            if(this.IsValidModelName(modelName) == false)
            {
                return ErrorCodes.CommandParameterError;
            }

            var positiveImageFolder = GetTrainingFolder(true, modelName);
            var negativeImageFolder = GetTrainingFolder(false, modelName);
            FileUtils.DeleteDirectory(positiveImageFolder);
            FileUtils.DeleteDirectory(negativeImageFolder);

            return ErrorCodes.None;
        }
        private ErrorCodes ProcessDeleteModel(string value)
        {
            var result = this.DecodeCommandText(ref value, out string modelName);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            if(this.IsValidModelName(modelName) == false)
            {
                return ErrorCodes.CommandParameterError;
            }

            // The model folder holds both sample folders and both working folders. The three XML
            // files sit beside it in the data folder and are removed separately.
            var modelFolder = this.GetModelFolder(modelName);
            FileUtils.DeleteDirectory(modelFolder);
            this.GetModelFiles(modelName, out string modelFileName, out string parameterFileName, out string pcaFileName);
            FileUtils.DeleteFile(modelFileName);
            FileUtils.DeleteFile(parameterFileName);
            FileUtils.DeleteFile(pcaFileName);

            return ErrorCodes.None;
        }
        private ErrorCodes ProcessCopyModel(string value)
        {
            // This overload splits the request into a source name and a destination name, and both
            // are validated like single model names.
            var result = this.DecodeCommandText(ref value, out string modelSourceName, out string modelDestinationName);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            if(this.IsValidModelName(modelSourceName) == false || this.IsValidModelName(modelDestinationName) == false)
            {
                return ErrorCodes.CommandParameterError;
            }

            // The destination is refused if its name matches, ignoring case, a model that
            // ListModels finds. That list is built from XML files only.
            if(this.ListModels().Any(m => string.Compare(m, modelDestinationName, true) == 0))
            {
                return ErrorCodes.CommandParameterError;
            }

            var sourcePositiveImageFolder = GetTrainingFolder(true, modelSourceName);
            var sourceNegativeImageFolder = GetTrainingFolder(false, modelSourceName);
            var sourcePositiveWorkingFolder = GetWorkingFolder(true, modelSourceName);
            var sourceNegativeWorkingFolder = GetWorkingFolder(false, modelSourceName);

            var destinationPositiveImageFolder = GetTrainingFolder(true, modelDestinationName);
            var destinationNegativeImageFolder = GetTrainingFolder(false, modelDestinationName);
            var destinationPositiveWorkingFolder = GetWorkingFolder(true, modelDestinationName);
            var destinationNegativeWorkingFolder = GetWorkingFolder(false, modelDestinationName);

            // All four folders are copied before the three model files, so the destination gets
            // the samples, the latest augmented images and the trained model.
            FileUtils.CopyFilesRecursively(sourcePositiveImageFolder, destinationPositiveImageFolder, true);
            FileUtils.CopyFilesRecursively(sourceNegativeImageFolder, destinationNegativeImageFolder, true);
            FileUtils.CopyFilesRecursively(sourcePositiveWorkingFolder, destinationPositiveWorkingFolder, true);
            FileUtils.CopyFilesRecursively(sourceNegativeWorkingFolder, destinationNegativeWorkingFolder, true);

            this.GetModelFiles(modelSourceName, out string sourceModelFileName, out string sourceParameterFileName, out string sourcePcaFileName);
            this.GetModelFiles(modelDestinationName, out string destinationModelFileName, out string destinationParameterFileName, out string destinationPcaFileName);
            FileUtils.CopyFile(sourceModelFileName, destinationModelFileName);
            FileUtils.CopyFile(sourceParameterFileName, destinationParameterFileName);
            FileUtils.CopyFile(sourcePcaFileName, destinationPcaFileName);

            return ErrorCodes.None;
        }
        private ErrorCodes ProcessAddImage(string value, bool positive)
        {
            // Samples are taken from the camera set by cameranumber, so that parameter must be set
            // before images are added.
            string cameraText = StringUtils.ToString(this.parameters.CameraNumber);
            var result = this.GetCamera(ref cameraText, out CameraDevice camera);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            result = this.DecodeCommandText(ref value, out string modelName);
            if(result != ErrorCodes.None)
            {
                return result;
            }

            if(this.IsValidModelName(modelName) == false)
            {
                return ErrorCodes.CommandParameterError;
            }

            // The class folder is created on first use, so adding an image is the step that
            // creates a new model's folder tree.
            var imageFolder = GetTrainingFolder(positive, modelName);
            if(Directory.Exists(imageFolder) == false)
            {
                Directory.CreateDirectory(imageFolder);
            }

            var fileName = GetSampleFileName(imageFolder);
            // Saves the camera's current primary image as it stands under the next free sample
            // number.
            this.SaveImage(camera, fileName);

            // At this point result holds the None from DecodeCommandText.
            return result;
        }
        private string GetModelFolder(string modelName)
        {
            return Path.Combine(ClassifierDataFolder, modelName);
        }
        // A model name must be a single entry directly inside the classifier data folder
        private bool IsValidModelName(string modelName)
        {
            // Empty names and names with characters not allowed in file names are rejected before
            // any path is built.
            if(string.IsNullOrEmpty(modelName) || modelName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            string baseFolder = Path.GetFullPath(ClassifierDataFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Resolving the full path catches names such as "." or "..", which pass the character
            // check. "Part1" resolves to base\Part1, whose parent is the base, so it is accepted.
            // ".." resolves above the base and "." resolves to the base itself, so their parents
            // differ and both are rejected. The trailing-separator trim keeps the comparison from
            // failing on a separator alone.
            string modelFolder = Path.GetFullPath(Path.Combine(baseFolder, modelName));

            return string.Equals(Path.GetDirectoryName(modelFolder), baseFolder, StringComparison.OrdinalIgnoreCase);
        }
        // Build the samples folder name
        private string GetTrainingFolder(bool positive, string modelName)
        {
            string folder = (positive == true) ? PositiveFolderName : NegativeFolderName;

            return Path.Combine(ClassifierDataFolder, modelName, folder);
        }
        // Build the working folder name
        private string GetWorkingFolder(bool positive, string modelName)
        {
            // The working folders sit beside the sample folders inside the model folder and hold
            // the augmented crops that training generates.
            string folder = (positive == true) ? "PositiveWorking" : "NegativeWorking";

            return Path.Combine(ClassifierDataFolder, modelName, folder);
        }
        // create the file name for the new file
        private string GetSampleFileName(string folder)
        {
            // Numbers are probed upward from 1 until a free name is found. With
            // TrainingImage_1.jpg and TrainingImage_2.jpg present, the result is
            // TrainingImage_3.jpg. A gap left by a deleted file is filled first.
            int number = 1;
            var fileName = string.Format(SampleFileNamePattern, number) + SampleFileExtension;
            var file = Path.Combine(folder, fileName);

            while(File.Exists(file) == true)
            {
                number = number + 1;
                fileName = string.Format(SampleFileNamePattern, number) + SampleFileExtension;
                file = Path.Combine(folder, fileName);
            }

            return file;
        }
        private void CheckWorkingDirectory()
        {
            // make sure the classifier root directory is created

            if(Directory.Exists(ClassifierDataFolder) == false)
            {
                // Creating the folder on demand lets every get and set assume it exists.
                Directory.CreateDirectory(ClassifierDataFolder);
            }
        }
        private string BuildTrainingFileName(string fileName, string destinationFolder, string augmentationType)
        {
            // The augmentation tag goes between the base name and the extension. For example,
            // "TrainingImage_3.jpg" with "clockwise10" becomes "TrainingImage_3.clockwise10.jpg".
            // Each variant of one source therefore gets a distinct name in the destination folder.
            var newFileName = Path.GetFileNameWithoutExtension(fileName) +
                "." +
                augmentationType +
                Path.GetExtension(fileName);

            return Path.Combine(destinationFolder, newFileName);
        }
        private void SaveImage(CameraDevice camera, string file)
        {
            // The frame is written to disk directly; the file extension chosen by
            // GetSampleFileName decides the format.
            camera.PrimaryImage.SaveToFile(file);
        }
        /// <summary>
        /// Generate a collection of training images from a batch of input images
        /// </summary>
        /// <param name="destinationFolder">Where we save generated files</param>
        /// <param name="sampleFolder">The source folder for the input images</param>
        /// <returns>The collection of generated training files</returns>
        private string[] GenerateTrainingImages(int yResize, int xResize, int rowCropStart,
            int rowCropEnd, int columnCropStart, int columnCropEnd, string destinationFolder, string sampleFolder)
        {
            // Only .jpg files are used. Directory.GetFiles throws if the sample folder does not
            // exist, for example when no image was ever added for that class, and ProcessTrain
            // then logs it and fails.
            var sampleFiles = Directory.GetFiles(sampleFolder, "*.jpg");
            List<string> trainingFiles = new List<string>();
            foreach(var file in sampleFiles)
            {
                var generatedFiles = this.CreateTrainingImages(yResize, xResize, rowCropStart,
                    rowCropEnd, columnCropStart, columnCropEnd, file, destinationFolder);

                trainingFiles.AddRange(generatedFiles);
            }

            return trainingFiles.ToArray();
        }
        /// <summary>
        /// Turns one sample into twelve crops: the base, a horizontal flip, rotations of 10, -10, 5
        /// and -5 degrees, and brightness shifts of 10, -10, 20, -20, -30 and 30. Every crop uses
        /// the same window.
        /// </summary>
        private string[] CreateTrainingImages(int yResize, int xResize, int rowCropStart,
            int rowCropEnd, int columnCropStart, int columnCropEnd, string sourceFileName, string destinationFolder)
        {
            // Cancel is checked once per source image before any file is written for it.
            this.CheckForCancel();

            List<string> result = new List<string>();
            // Samples are read as 3-channel 8-bit colour and resized to xResize by yResize (Size
            // takes width first), so all crop coordinates refer to the resized frame.
            using(Mat sourceImage = CvInvoke.Imread(sourceFileName, ImreadModes.Color))
            using(Mat resizedImage = new Mat())
            {
                CvInvoke.Resize(sourceImage, resizedImage, new Size(xResize, yResize), 0, 0, Inter.Linear);

                // save the base images
                var newFile = SaveCroppedTrainingImage(columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName,
                    destinationFolder, resizedImage, "base");
                result.Add(newFile);

                newFile = FlipAndSaveImage(resizedImage, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = RotateAndSaveImage(resizedImage, 10, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = RotateAndSaveImage(resizedImage, -10, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = RotateAndSaveImage(resizedImage, 5, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = RotateAndSaveImage(resizedImage, -5, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = BrightenAndSaveImage(resizedImage, 10, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = BrightenAndSaveImage(resizedImage, -10, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = BrightenAndSaveImage(resizedImage, 20, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = BrightenAndSaveImage(resizedImage, -20, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = BrightenAndSaveImage(resizedImage, -30, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);

                newFile = BrightenAndSaveImage(resizedImage, 30, columnCropStart, rowCropStart, columnCropEnd, rowCropEnd, sourceFileName, destinationFolder);
                result.Add(newFile);
            }

            return result.ToArray();
        }
        private string SaveCroppedTrainingImage(int columnCropStart, int rowCropStart, int columnCropEnd, int rowCropEnd,
            string baseFileName, string destinationFolder, Mat image, string augmentationType)
        {
            var newFile = this.BuildTrainingFileName(baseFileName, destinationFolder, augmentationType);
            // FromLTRB treats the end values as exclusive, so the crop is columnCropEnd minus
            // columnCropStart pixels wide. The Mat built from the rectangle is a view into the
            // image, and the rectangle must lie inside the resized frame or construction throws.
            var rect = Rectangle.FromLTRB(columnCropStart, rowCropStart, columnCropEnd, rowCropEnd);
            using(Mat croppedImage = new Mat(image, rect))
            {
                croppedImage.Save(newFile);
            }

            return newFile;
        }
        private string FlipAndSaveImage(Mat image, int columnCropStart, int rowCropStart, int columnCropEnd, int rowCropEnd, string baseFileName, string destinationFolder)
        {
            string newFile;
            using(Mat flippedImage = new Mat())
            {
                // The whole resized frame is flipped before cropping at unchanged coordinates. In
                // a frame W pixels wide, the crop therefore shows the mirror of columns W minus
                // columnCropEnd to W minus columnCropStart.
                CvInvoke.Flip(image, flippedImage, FlipType.Horizontal);
                newFile = this.SaveCroppedTrainingImage(columnCropStart, rowCropStart, columnCropEnd, rowCropEnd,
                    baseFileName, destinationFolder, flippedImage, "horizontal_flip");
            }

            return newFile;
        }

        /// <summary>
        /// Rotate an image around its center, then crop and save it
        /// </summary>
        /// <param name="degrees">The number of degrees to rotate (+ or -)</param>
        /// <param name="destinationFolder">The destination folder</param>
        /// <returns>The new image file</returns>
        private string RotateAndSaveImage(Mat image, int degrees, int columnCropStart, int rowCropStart,
            int columnCropEnd, int rowCropEnd, string baseFileName, string destinationFolder)
        {
            string newFile;

            // The file tag is chosen from the sign alone. For example, -5 gives
            // "counterclockwise5" and 10 gives "clockwise10".
            string transformText = (degrees < 0) ? "counterclockwise" + StringUtils.ToString(Math.Abs(degrees)) :
                "clockwise" + StringUtils.ToString(Math.Abs(degrees));

            using(Mat rotatedImage = new Mat())
            {
                // Integer division happens before the cast, so a width of 101 gives a centre x of
                // 50.
                PointF center = new PointF((float)(image.Width / 2), (float)(image.Height / 2));
                using(Mat rotatedImageMatrix = new Mat())
                {
                    CvInvoke.GetRotationMatrix2D(center, degrees, 1.0, rotatedImageMatrix);
                    // The output keeps the input size. Areas rotated in from outside the frame are
                    // filled with WarpAffine's default constant border, which is zero, so dark
                    // corners can enter the crop at larger angles.
                    CvInvoke.WarpAffine(image, rotatedImage, rotatedImageMatrix, new Size(image.Width, image.Height), Inter.Linear);

                    newFile = SaveCroppedTrainingImage(columnCropStart, rowCropStart, columnCropEnd, rowCropEnd,
                        baseFileName, destinationFolder, rotatedImage, transformText);
                }
            }

            return newFile;
        }

        /// <summary>
        /// Brighten or darken an image, then crop and save it
        /// </summary>
        /// <param name="amount">The intensity to add (+) or remove (-)</param>
        /// <param name="destinationFolder">The destination folder</param>
        /// <returns>The new image file</returns>
        private string BrightenAndSaveImage(Mat image, int amount, int columnCropStart, int rowCropStart,
            int columnCropEnd, int rowCropEnd, string baseFileName, string destinationFolder)
        {
            string newFile;
            // The tag is chosen by sign, so an amount of 0 would be labelled "darken0" and would
            // leave the image unchanged.
            string transformText = (amount > 0) ? "brighten" + StringUtils.ToString(Math.Abs(amount)) :
                "darken" + StringUtils.ToString(Math.Abs(amount));

            using(Mat sourceImage = image.Clone())
            using(Mat addImage = new Mat(sourceImage.Rows, sourceImage.Cols, sourceImage.Depth, sourceImage.NumberOfChannels))
            {
                int magnitude = Math.Abs(amount);
                // Every colour channel gets the same offset, so the shift changes brightness
                // without changing hue. The scalar's fourth component stays 0 and is unused on
                // 3-channel data.
                addImage.SetTo(new MCvScalar(magnitude, magnitude, magnitude));

                if(amount > 0)
                {
                    // On 8-bit data the arithmetic saturates: a pixel of 250 brightened by 20
                    // becomes 255, and a pixel of 5 darkened by 10 becomes 0. The result
                    // overwrites the constant image, which is then cropped.
                    CvInvoke.Add(sourceImage, addImage, addImage);
                }
                else
                {
                    CvInvoke.Subtract(sourceImage, addImage, addImage);
                }

                newFile = SaveCroppedTrainingImage(columnCropStart, rowCropStart, columnCropEnd, rowCropEnd,
                        baseFileName, destinationFolder, addImage, transformText);
            }

            return newFile;
        }
        private Matrix<float> ComputeFeatures(HogDescriptorEx hogDescriptor, string[] files)
        {
            List<float[]> features = new List<float[]>();

            foreach(var file in files)
            {
                using(Mat image = CvInvoke.Imread(file, ImreadModes.Color))
                {
                    // A crop smaller than the HOG window cannot be described. The exception aborts
                    // the run through ProcessTrain's catch.
                    if((image.Height < hogDescriptor.WindowSize.Height) || (image.Width < hogDescriptor.WindowSize.Width))
                    {
                        throw new InvalidOperationException();
                    }

                    if(this.parameters.UseColor == true)
                    {
                        List<float> allFeatures = new List<float>();
                        // In colour mode each channel is described separately and the vectors are
                        // appended in channel order, so a row is three times the length of a
                        // grayscale row with the same descriptor.
                        var colorChannels = image.Split();
                        foreach(var channel in colorChannels)
                        {
                            this.CheckForCancel();
                            // Empty sizes for window stride and padding let the descriptor use its
                            // own defaults. Cancel is checked per channel because this is the
                            // costly step.
                            var channelFeatures = hogDescriptor.Descriptor.Compute(channel, new Size(), new Size(), null);
                            if(this.parameters.UseSift == true)
                            {
                                channelFeatures = this.CalculateSift(channel, channelFeatures);
                            }

                            allFeatures.AddRange(channelFeatures);
                        }

                        features.Add(allFeatures.ToArray());
                    }
                    else
                    {
                        this.CheckForCancel();
                        using(Mat grayScaledImage = new Mat())
                        {
                            // In grayscale mode, colour is converted once and the single HOG
                            // vector, optionally extended by SIFT, becomes the row.
                            CvInvoke.CvtColor(image, grayScaledImage, ColorConversion.Bgr2Gray);
                            var descriptors = hogDescriptor.Descriptor.Compute(grayScaledImage, new Size(), new Size(), null);
                            if(this.parameters.UseSift == true)
                            {
                                descriptors = this.CalculateSift(grayScaledImage, descriptors);
                            }

                            features.Add(descriptors);
                        }
                    }
                }
            }

            // All rows must have equal length for the matrix, which holds as long as every crop
            // has the same size and the same options apply throughout.
            return OpenCVClassifierUtils.ToMatrix(features);
        }

        private float[] CalculateSift(Mat sampleImage, float[] features)
        {
            // The detector arguments are: no limit on the number of features, 3 layers per octave,
            // a contrast threshold of 0.04, an edge threshold of 10 and an initial blur sigma of
            // 1.6.
            SIFT keypointsDetector = new SIFT(0, 3, 0.04, 10.0, 1.6);
            Matrix<float> descriptorMatrix = OpenCVClassifierUtils.ToMatrix(features);
            // The incoming HOG vector is normalized as a whole before it is combined with the SIFT
            // summary.
            var normalizedDescriptorMatrix = OpenCVClassifierUtils.Normalize(descriptorMatrix);
            VectorOfKeyPoint keypointsVector = new VectorOfKeyPoint();
            Mat keypointDescriptors = new Mat();
            Matrix<float> descriptorMMatrix = null;
            Matrix<float> meanDescriptorMatrix = null;
            Matrix<float> normalizedMeanDescriptorMatrix = null;

            try
            {
                keypointsDetector.DetectAndCompute(sampleImage, null, keypointsVector, keypointDescriptors, false);
                // When no keypoints are found, one zero row of 128 values, the SIFT descriptor
                // length, stands in. The mean descriptor then keeps the same width and every
                // sample's feature vector keeps the same length.
                if(keypointDescriptors.IsEmpty)
                {
                    descriptorMMatrix = new Matrix<float>(1, 128);
                    descriptorMMatrix.SetZero();
                }
                else
                {
                    descriptorMMatrix = new Matrix<float>(keypointDescriptors.Rows, keypointDescriptors.Cols);
                    keypointDescriptors.CopyTo(descriptorMMatrix);
                }

                meanDescriptorMatrix = OpenCVClassifierUtils.ToMatrix(OpenCVClassifierUtils.ComputeMeanDescriptor(descriptorMMatrix));
                normalizedMeanDescriptorMatrix = OpenCVClassifierUtils.Normalize(meanDescriptorMatrix);

                var normalizedMeanDescriptors = OpenCVClassifierUtils.To1DArray(normalizedMeanDescriptorMatrix);
                // The result is the normalized HOG vector followed by the normalized mean SIFT
                // descriptor. Anything that scores with a saved model must build features in this
                // same order.
                features = OpenCVClassifierUtils.To1DArray(normalizedDescriptorMatrix).Concat(normalizedMeanDescriptors).ToArray();
            }
            finally
            {
                keypointsDetector?.Dispose();
                descriptorMatrix?.Dispose();
                normalizedDescriptorMatrix?.Dispose();
                keypointsVector?.Dispose();
                keypointDescriptors?.Dispose();
                descriptorMMatrix?.Dispose();
                meanDescriptorMatrix?.Dispose();
                normalizedMeanDescriptorMatrix?.Dispose();
            }

            return features;
        }

        private void GetModelFiles(string modelName, out string modelFileName, out string parameterFileName, out string pcaFileName)
        {
            // The three files sit beside the model folder in the data folder. Model "Part1" yields
            // Part1.xml, Part1.parameters.xml and Part1.pca.xml.
            modelFileName = Path.Combine(ClassifierDataFolder, modelName + ".xml");
            parameterFileName = Path.Combine(ClassifierDataFolder, modelName + ".parameters.xml");
            pcaFileName = Path.Combine(ClassifierDataFolder, modelName + ".pca.xml");
        }
        private string[] ListModels()
        {
            // Models are found from their XML files. The name is the text before the first dot, so
            // the three files of one model collapse into one entry after Distinct. Files whose
            // names start with "@" are skipped.
            return Directory.GetFiles(ClassifierDataFolder, "*.xml")
                .Select(f => Path.GetFileName(f))
                .Where(f => f.StartsWith("@") == false)
                .Select(name =>
                {
                    var index = name.IndexOf('.');
                    if(index == -1)
                    {
                        return name;
                    }

                    return name.Substring(0, index);
                })
                .Distinct()
                .ToArray();
        }
        /// <summary>
        /// Cancellation works by exception: the throw unwinds from any checkpoint to ProcessTrain's
        /// catch and finally blocks, which log it and release the native objects.
        /// </summary>
        private void CheckForCancel()
        {
            if(this.cancelTraining == true)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The path is rebuilt on each access from the vision system's current cache directory.
        /// </summary>
        private string ClassifierDataFolder
        {
            get => Path.Combine(this.VisionSystem.CacheDirectory, ClassifierRootFolder);
        }

        private const string ClassifierRootFolder = "Classifier";
        private const string PositiveFolderName = "Positive";
        private const string NegativeFolderName = "Negative";
        /// <summary>
        /// Combined with the extension, sample numbers produce names like TrainingImage_1.jpg,
        /// which also matches the *.jpg filter used during training.
        /// </summary>
        private const string SampleFileNamePattern = "TrainingImage_{0}";
        private const string SampleFileExtension = ".jpg";

        private readonly BackgroundExecutor backgroundExecutor;
        private readonly ClassifierParameters parameters;
        /// <summary>
        /// Holds the result of the last finished run. Before any run it is the enum's default
        /// value.
        /// </summary>
        private ErrorCodes trainingStatus;
        /// <summary>
        /// Set by traincancel on the command thread and read by CheckForCancel on the training
        /// thread.
        /// </summary>
        private bool cancelTraining;
    }
}
