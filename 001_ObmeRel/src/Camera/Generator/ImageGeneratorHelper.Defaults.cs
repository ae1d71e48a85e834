using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using ObmeRel.Camera.Extraction;
using ObmeRel.Tools;

namespace ObmeRel.Camera.Generator
{
    /// <summary>
    /// The fallback generators on the imaging-library path: they work in place on the threshold
    /// buffer, which PrepareBufferForThreshold has just filled with a copy of the image.
    /// </summary>
    internal partial class ImageGeneratorHelper
    {
        /// <summary>
        /// Pixels above the threshold become 255 and the rest 0, or the other way round when
        /// inverted.
        /// </summary>
        private IImageExtractor ThresholdImageDefault(int threshold, bool invert, IVisionTool visionTool)
        {
            return ProcessThresholdBuffer(source =>
            {
                var output = new Mat();
                CvInvoke.Threshold(source, output, threshold, 255, invert ? ThresholdType.BinaryInv : ThresholdType.Binary);
                return output;
            });
        }

        /// <summary>
        /// The image's edges (Canny with both thresholds at threshold) as white on black.
        /// </summary>
        private IImageExtractor EdgeThresholdDefault(int threshold, IVisionTool visionTool)
        {
            return ProcessThresholdBuffer(source =>
            {
                var output = new Mat();
                CvInvoke.Canny(source, output, threshold, threshold);
                return output;
            });
        }

        private IImageExtractor ProcessThresholdBuffer(Func<Mat, Mat> operation)
        {
            visionCameraImage.ProcessPlane(visionCameraImage.ThresholdBufferImage.oCamImage, null, operation);
            return new ImageExtractorGrayscale(visionCameraImage) { ThresholdImage = true };
        }
    }
}
