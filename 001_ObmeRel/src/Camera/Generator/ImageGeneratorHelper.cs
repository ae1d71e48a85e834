using System;
using System.Collections.Generic;
using Emgu.CV.CvEnum;
using ObmeRel.Camera.Extraction;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using PixelWindow = ObmeRel.Tools.Wrappers.PixelWindowColor;

namespace ObmeRel.Camera.Generator
{
    /// <summary>
    /// Helper class that allows processor to easily generate images. Will help maintain source code
    /// in a single location for maintenance. Consider updating tools that call into this helper.
    /// NOTE: To add support for a new Vision Tool, simply call RegisterTheresholdHandler for
    /// threshold images and RegisterEdgeHandler for edge images. Internally these functions will
    /// create the mappings need to ensure image decode tasks are optimized.
    /// 
    /// IMPORTANT NOTE: If you create images that are processed by the GPU, this MUST be performed on
    /// the UI thread.  When new tasks are added for new tools, please ensure that perform this.
    /// </summary>
    internal partial class ImageGeneratorHelper
    {
        #region Supporting Variables

        /// <summary>
        /// Calling delegate for thresholdImages.
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="invert"></param>
        /// <param name="visionTool"></param>
        /// <returns></returns>
        private delegate IImageExtractor ThresholdGeneratorDelegate(int threshold, bool invert, IVisionTool visionTool);

        /// <summary>
        /// Calling delegate for edgeImages.
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="visionTool"></param>
        /// <returns></returns>
        private delegate IImageExtractor EdgeThresholdGeneratorDelegate(int threshold, IVisionTool visionTool);

        /// <summary>
        /// VisionCameraImage being wrapped.
        /// </summary>
        private readonly VisionCameraImage visionCameraImage;

        /// <summary>
        /// thresholdGenerators Dictionary.
        /// </summary>
        private readonly Dictionary<Type, ThresholdGeneratorDelegate> thresholdGenerators;

        /// <summary>
        /// edgeThresholdGenerators Dictionary.
        /// </summary>
        private readonly Dictionary<Type, EdgeThresholdGeneratorDelegate> edgeThresholdGenerators;

        /// <summary>
        /// DataMapping of types.
        /// </summary>
        private readonly Dictionary<Type, ImageBufferType> bufferMapping; 
        #endregion

        /// <summary>
        /// Builds the per-type lookup tables and registers every supported tool. Each tool type may
        /// be registered only once across threshold and edge handlers, because both register calls
        /// add to the same buffer mapping and a second Add for the same type throws.
        /// </summary>
        public ImageGeneratorHelper(VisionCameraImage visionCameraImage)
        {
            this.visionCameraImage = visionCameraImage;
            this.thresholdGenerators = new Dictionary<Type, ThresholdGeneratorDelegate>();
            this.edgeThresholdGenerators = new Dictionary<Type, EdgeThresholdGeneratorDelegate>();
            this.bufferMapping = new Dictionary<Type, ImageBufferType>();
            
            // task registration (this is how to add new tasks to support a ToolType). //
            this.RegisterThresholdHandler<PointFinder>(this.ThresholdImagePointFinder, ImageBufferType.Mat);
            // Lookups match the exact runtime type, so a subclass of a registered tool does not
            // pick up its parent's handler and falls back to the default generator.
            this.RegisterThresholdHandler<PixelWindow>(this.ThresholdImagePixelWindow, ImageBufferType.Mat);

            this.RegisterEdgeHandler<EdgeFinder>(this.EdgeImageEdgeFinder, ImageBufferType.Mat);
            this.RegisterEdgeHandler<ClearGrip>(this.EdgeImageClearGrip, ImageBufferType.Mat);
        }

        #region 'External' Functions

        /// <summary>
        /// Dispatches to the handler registered for the tool's exact type, or to the default
        /// threshold generator when the tool is null or unregistered.
        /// </summary>
        public IImageExtractor ThresholdImage(int threshold, bool invert, IVisionTool visionTool)
        {
            return GetThresholdGenerator(visionTool)(threshold, invert, visionTool);
        }

        /// <summary>
        /// Same dispatch as ThresholdImage but through the edge table, so a type registered only
        /// for thresholds still gets the default edge generator here.
        /// </summary>
        public IImageExtractor EdgeThresholdImage(int threshold, IVisionTool visionTool)
        {
            return this.GetEdgeThresholdGenerator(visionTool)(threshold, visionTool);
        }

        /// <summary>
        /// Registered tools report the buffer they were registered with. Null or unregistered tools
        /// get Vis4, so the fallback must agree with what the default generators consume.
        /// </summary>
        public ImageBufferType GetRequiredBuffer(IVisionTool visionTool)
        {
            var requestType = visionTool?.GetType();
            if ((null != requestType) && bufferMapping.ContainsKey(requestType))
            {
                return bufferMapping[requestType];
            }

            return ImageBufferType.Vis4;
        }

        #endregion

        #region Support Functions

        private ThresholdGeneratorDelegate GetThresholdGenerator(IVisionTool visionTool)
        {
            var requestType = visionTool?.GetType();
            if ((null != requestType) && thresholdGenerators.ContainsKey(requestType))
            {
                return (thresholdGenerators[requestType]);
            }

            return (this.ThresholdImageDefault);
        }

        private EdgeThresholdGeneratorDelegate GetEdgeThresholdGenerator(IVisionTool visionTool)
        {
            var requestType = visionTool?.GetType();
            if ((null != requestType) && edgeThresholdGenerators.ContainsKey(requestType))
            {
                return (edgeThresholdGenerators[requestType]);
            }

            return (this.EdgeThresholdDefault);
        }
        
        #endregion

        #region PointFinder

        /// <summary>
        /// The invert flag is ignored here, and the preview is always a Canny edge image with equal
        /// low and high thresholds. Equal thresholds turn off hysteresis, so a threshold of 100
        /// keeps only gradients at or above 100.
        /// </summary>
        private IImageExtractor ThresholdImagePointFinder(int threshold, bool invert, IVisionTool visionTool)
        {
            // Detect the edge in the pointFinder using CannnyEdgeDetection //
            var roi = VisionCameraImage.CalculateFullROI(visionCameraImage, 5);
            
            double centerX = roi.dCenter[0];
            double centerY = roi.dCenter[1];
            double width = roi.dWidth;
            double height = roi.dHeight;
            
            // The extracted grayscale Mat is disposed when the using block ends. The Canny output
            // is a separate Mat that passes to the extractor, and the extractor disposes it when
            // the bitmap is taken.
            using (var image = this.visionCameraImage.ExtractGrayscaleMatImage(centerX, centerY, width, height, out var _, out var _))
            {
                var cannyOutput = new Emgu.CV.Mat();
                Emgu.CV.CvInvoke.Canny(image, cannyOutput, threshold, threshold);

                return (new ImageExtractorMat(this.visionCameraImage, cannyOutput));
            }
        }
        #endregion

        #region PixelWindow

        /// <summary>
        /// Returns null when the tool is not a PixelWindow, so callers must handle a null
        /// extractor.
        /// </summary>
        private IImageExtractor ThresholdImagePixelWindow(int threshold, bool invert, IVisionTool visionTool)
        {
            if (!(visionTool is PixelWindow vw))
            {
                return (null);
            }

            // Create a simple threshold image. //
            var roi = VisionCameraImage.CalculateFullROI(visionCameraImage, 5);
            double centerX = roi.dCenter[0];
            double centerY = roi.dCenter[1];
            double width = roi.dWidth;
            double height = roi.dHeight;
            var output = new Emgu.CV.Mat();
            using (var image = this.visionCameraImage.ExtractGrayscaleMatImage(centerX, centerY, width, height, out var _, out var _))
            {
                // NONE gives a binary threshold where pixels above the threshold become 255 and
                // the rest become 0. Any other ShowResults gives a Canny edge image.
                if ((vw.ShowResults == VsResultType.NONE))
                {
                    Emgu.CV.CvInvoke.Threshold(image, output, threshold, 255, ThresholdType.Binary);
                }
                else
                {
                    Emgu.CV.CvInvoke.Canny(image, output, threshold, threshold);
                }
            }

            return new ImageExtractorMat(this.visionCameraImage, output);
        }
        #endregion

        #region EdgeFinder

        /// <summary>
        /// Returns null for tools that are not an EdgeFinder. An algorithm value not listed in the
        /// switch leaves the output Mat empty.
        /// </summary>
        private IImageExtractor EdgeImageEdgeFinder(int threshold, IVisionTool visionTool)
        {
            if (!(visionTool is EdgeFinder vw))
            {
                return (null);
            }

            // Create an image based on what the user wants (threshold, or edge detection). //
            var roi = VisionCameraImage.CalculateFullROI(visionCameraImage, 5);
            double centerX = roi.dCenter[0];
            double centerY = roi.dCenter[1];
            double width = roi.dWidth;
            double height = roi.dHeight;
            var output = new Emgu.CV.Mat();
            using (var image = this.visionCameraImage.ExtractGrayscaleMatImage(centerX, centerY, width, height, out var _, out var _))
            {
                // The three binary and sub-pixel modes share the same binary threshold preview.
                // Only EDGE_GRAYTHRESH produces a Canny image.
                switch (vw.DesiredAlg)
                {
                    case EdgeFinder.DesiredAlgorithms.EDGE_BINARY:
                        Emgu.CV.CvInvoke.Threshold(image, output, threshold, 255, ThresholdType.Binary);
                        break;
                        
                    case EdgeFinder.DesiredAlgorithms.EDGE_SUBPIX:
                        Emgu.CV.CvInvoke.Threshold(image, output, threshold, 255, ThresholdType.Binary);
                        break;
                    case EdgeFinder.DesiredAlgorithms.EDGE_HIGH_PRECISION_SUBPIX:
                        Emgu.CV.CvInvoke.Threshold(image, output, threshold, 255, ThresholdType.Binary);
                        break;
                    case EdgeFinder.DesiredAlgorithms.EDGE_GRAYTHRESH:
                        Emgu.CV.CvInvoke.Canny(image, output, threshold, threshold);
                        break;
                }
            }

            return (new ImageExtractorMat(this.visionCameraImage, output));
        }
        #endregion

        #region EdgeImage

        /// <summary>
        /// Generates a cannyVersion of the image as it's too complex to use thresholds in ClearGrip.
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="visionTool"></param>
        /// <returns></returns>
        private IImageExtractor EdgeImageClearGrip(int threshold, IVisionTool visionTool)
        {
            // Create a Canny output. //
            var roi = VisionCameraImage.CalculateFullROI(visionCameraImage, 5);
            double centerX = roi.dCenter[0];
            double centerY = roi.dCenter[1];
            double width = roi.dWidth;
            double height = roi.dHeight;
            var output = new Emgu.CV.Mat();
            using (var image = this.visionCameraImage.ExtractGrayscaleMatImage(centerX, centerY, width, height, out var _, out var _))
            {
                Emgu.CV.CvInvoke.Canny(image, output, threshold, threshold);
                // The extractor is built before the input image is disposed. It only holds the
                // separate output Mat, so disposing the input does not affect it.
                return new ImageExtractorMat(this.visionCameraImage, output);
            }
        }
        #endregion

        #region Registration Functions

        /// <summary>
        /// Adds to both the generator table and the buffer table, and Dictionary.Add throws on a
        /// duplicate type. Registering the same tool twice therefore fails in the constructor.
        /// </summary>
        private void RegisterThresholdHandler<T>(ThresholdGeneratorDelegate thresholdGeneratorDelegate,
            ImageBufferType bufferType)
        {
            thresholdGenerators.Add(typeof(T), thresholdGeneratorDelegate);
            bufferMapping.Add(typeof(T), bufferType);
        }

        /// <summary>
        /// Shares the buffer table with RegisterThresholdHandler, so a tool type cannot have both a
        /// threshold and an edge handler.
        /// </summary>
        private void RegisterEdgeHandler<T>(EdgeThresholdGeneratorDelegate edgeGeneratorDelegate,
            ImageBufferType bufferType)
        {
            edgeThresholdGenerators.Add(typeof(T), edgeGeneratorDelegate);
            bufferMapping.Add(typeof(T), bufferType);
        }
        #endregion
    }
}
