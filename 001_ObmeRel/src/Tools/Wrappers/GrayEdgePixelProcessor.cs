/*
 * Finds threshold crossings in a run of gray pixel samples and records one position for each
 * crossing. The position is the current sample, a linear interpolation between the previous and
 * current samples, or a point found by gradient descent on a Gaussian-process fit over a sliding
 * window of samples. Initialize seeds the last status and the buffer from the first sample. Each
 * Process call tests for a crossing, computes the point for the PixelAverageMode, and only then
 * updates the status and buffer, so Simple and Complex work on the samples that came before the
 * current one.
 */
namespace ObmeRel.Tools.Wrappers
{
    using Ralvenia.Common.Core.Util;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;

    internal class GrayEdgePixelProcessor : EdgePixelProcessorBase
    {
        public enum PixelAverageMode
        {
            None,
            Simple,
            Complex,
        }

        private class Pixel
        {
            public int Value { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
        }

        private readonly Int32 threshold;
        private PixelAverageMode pixelAverageMode;

        private Boolean lastPixelStatus;
        /// <summary>
        /// Holds nothing in None mode, only the previous sample in Simple mode, and up to the last
        /// eight samples in Complex mode.
        /// </summary>
        private List<Pixel> pixelBuffer;

        public GrayEdgePixelProcessor(EdgeFinder.DesiredGradients desiredGradients, Int32 threshold, PixelAverageMode pixelAverageMode)
            : base(desiredGradients)
        {
            this.threshold = threshold;
            this.pixelAverageMode = pixelAverageMode;
            this.pixelBuffer = new List<Pixel>();
        }

        public override void Initialize(Int32 pixelValue, Double x, Double y)
        {
            this.lastPixelStatus = GetPixelStatus(pixelValue);

            Pixel pixel = new Pixel()
            {
                Value = pixelValue,
                X = x,
                Y = y,
            };

            switch (this.pixelAverageMode)
            {
                case PixelAverageMode.Simple:
                case PixelAverageMode.Complex:

                    this.pixelBuffer.Add(pixel);
                    break;
            }
        }

        public override void Process(Int32 pixelValue, Double x, Double y)
        {
            Boolean pixelStatus = GetPixelStatus(pixelValue);

            // In Complex mode, crossings are ignored until eight samples are buffered. The buffer
            // holds the Initialize sample plus one per call, so the eighth Process call is the
            // first that can record a point. lastPixelStatus still updates during this warm-up, so
            // a crossing in that span is not recorded.
            if (pixelStatus != this.lastPixelStatus && IsPixelBufferInitialized() && CanAdd(pixelStatus))
            {
                Double outputX = 0;
                Double outputY = 0;

                switch (this.pixelAverageMode)
                {
                    case PixelAverageMode.None:

                        outputX = x;
                        outputY = y;

                        break;

                    case PixelAverageMode.Simple:

                        {
                            var p1 = this.pixelBuffer[0];
                            // The denominator cannot be zero, because a status change means one
                            // value is above the threshold and the other is not. Example:
                            // threshold 100, previous value 80 at x 10 and current value 120 at x
                            // 11 give a ratio of 0.5 and an outputX of 10.5.
                            double pDiffRatio = (double)(this.threshold - p1.Value) / (double)(pixelValue - p1.Value);

                            outputX = p1.X + pDiffRatio * (x - p1.X);
                            outputY = p1.Y + pDiffRatio * (y - p1.Y);
                        }

                        break;

                    case PixelAverageMode.Complex:

                        {
                            // Fits a Gaussian-process model on the buffered and current pixel positions
                            // and values, then searches for the point where it predicts the threshold.
                            var samples = new List<Pixel>(this.pixelBuffer);
                            samples.Add(new Pixel() { Value = pixelValue, X = x, Y = y });
                            // With a full buffer this fits nine samples, eight buffered plus the
                            // current one, with each X, Y position as the input and its pixel
                            // value as the output.
                            var input = new double[samples.Count][];
                            for (int k = 0; k < samples.Count; k++)
                            {
                                input[k] = new[] { samples[k].X, samples[k].Y };
                            }
                            // Both kernel parameters are fixed at 1, so the fit's length scale is
                            // one unit of the X and Y coordinates passed to Process.
                            var sigmaF = 1.0;
                            var lengthScale = 1.0;
                            var K = CalculateCovarianceMatrix(input, sigmaF, lengthScale);
                            var output = samples.Select(k => (double)k.Value).ToArray();

                            double[] newPoint = FindPointForValue(input, output, K, this.threshold, sigmaF, lengthScale);
                            outputX = newPoint[0];
                            outputY = newPoint[1];
                        }

                        break;
                }

                GplTransform gplTransform = new GplTransform(outputX, outputY, 0.0);

                this.points.Add(gplTransform);
            }

            // This updates whether or not a point was recorded, so each crossing is judged between
            // consecutive samples.
            this.lastPixelStatus = pixelStatus;

            switch (this.pixelAverageMode)
            {
                case PixelAverageMode.Simple:

                    {
                        Pixel pixel = new Pixel()
                        {
                            Value = pixelValue,
                            X = x,
                            Y = y,
                        };

                        // Simple keeps only the current sample, which becomes p1 on the next call.
                        this.pixelBuffer.Clear();
                        this.pixelBuffer.Add(pixel);
                    }

                    break;

                case PixelAverageMode.Complex:

                    {
                        Pixel pixel = new Pixel()
                        {
                            Value = pixelValue,
                            X = x,
                            Y = y,
                        };

                        // Once eight samples are held, the oldest is dropped before the new one is
                        // added, which keeps a window of eight. Before that, the buffer grows by
                        // one on each call.
                        if (IsPixelBufferInitialized())
                        {
                            this.pixelBuffer.RemoveAt(0);
                        }

                        this.pixelBuffer.Add(pixel);
                    }

                    break;
            }
        }

        /// <summary>
        /// Only Complex mode needs a warm-up. None and Simple count as ready at once, because
        /// Simple's buffer already holds the Initialize sample.
        /// </summary>
        private bool IsPixelBufferInitialized()
        {
            bool isInit = false;
            switch (this.pixelAverageMode)
            {
                case PixelAverageMode.Complex:

                    isInit = this.pixelBuffer.Count >= 8;

                    break;

                default:

                    isInit = true;
                    break;
            }

            return isInit;
        }

        private bool GetPixelStatus(Int32 pixelValue)
        {
            Boolean pixelStatus = pixelValue > this.threshold;

            return pixelStatus;
        }

        /// <summary>
        /// Returns sigmaF times exp(-d²/(2·lengthScale²)), where d is the Euclidean distance. With
        /// both parameters at 1, samples one unit apart give about 0.607, and identical positions
        /// give exactly sigmaF.
        /// </summary>
        private static double GaussianKernel(double[] x1, double[] x2, double sigmaF, double lengthScale)
        {
            double squaredDist = 0.0;
            for (int i = 0; i < x1.Length; i++)
            {
                squaredDist += Math.Pow(x1[i] - x2[i], 2);
            }

            return sigmaF * Math.Exp(-squaredDist / (2 * Math.Pow(lengthScale, 2)));
        }

        /// <summary>
        /// Builds the symmetric n-by-n matrix of kernel values over all sample pairs. With sigmaF
        /// at 1, every diagonal entry is 1, and InterpolateValue divides by it.
        /// </summary>
        private static double[,] CalculateCovarianceMatrix(double[][] inputs, double sigmaF, double lengthScale)
        {
            int n = inputs.Length;
            var K = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    K[i, j] = GaussianKernel(inputs[i], inputs[j], sigmaF, lengthScale);
                }
            }
            return K;
        }

        /// <summary>
        /// Returns the kernel value between each sample and the query point, which is the k* vector
        /// for a prediction at that point.
        /// </summary>
        private static double[] CalculateCovarianceVector(double[][] inputs, double[] newPoint, double sigmaF, double lengthScale)
        {
            int n = inputs.Length;
            var kStar = new double[n];
            for (int i = 0; i < n; i++)
            {
                kStar[i] = GaussianKernel(inputs[i], newPoint, sigmaF, lengthScale);
            }
            return kStar;
        }

        /// <summary>
        /// Builds coefficients in one forward sweep that starts from zero. Coefficient j is
        /// outputs[j], minus K[j,k] times coefficient k for every other k, all divided by K[j,j];
        /// coefficients after j are still zero when they are subtracted. The result is the dot
        /// product of kStar with these coefficients, and since the coefficients do not depend on
        /// kStar, passing a kernel-derivative vector gives the derivative of the prediction.
        /// </summary>
        private static double InterpolateValue(double[,] K, double[] kStar, double[] outputs)
        {
            int n = outputs.Length;
            var KInverseOutputs = new double[n];
            for (int j = 0; j < n; j++)
            {
                KInverseOutputs[j] = outputs[j];
                for (int k = 0; k < n; k++)
                {
                    if (j != k)
                    {
                        KInverseOutputs[j] -= K[j, k] * KInverseOutputs[k];
                    }
                }
                KInverseOutputs[j] /= K[j, j];
            }

            double interpolatedValue = 0;
            for (int i = 0; i < n; i++)
            {
                interpolatedValue += kStar[i] * KInverseOutputs[i];
            }

            return interpolatedValue;
        }

        /// <summary>
        /// Runs gradient descent on the squared difference between the predicted value and
        /// targetValue. It starts at the mean sample position and moves each coordinate by 0.01
        /// times its gradient, for up to 1000 steps. It stops once the difference is below 1e-6,
        /// tested after that step's move, and returns the last point whether or not it converged.
        /// </summary>
        private static double[] FindPointForValue(double[][] inputs, double[] outputs, double[,] K, double targetValue, double sigmaF, double lengthScale)
        {
            var averageX0 = inputs.Average(i => i[0]);
            var averageX1 = inputs.Average(i => i[1]);
            var newPoint = new double[] { averageX0, averageX1 };
            var learningRate = 0.01;
            var iterations = 1000;

            for (int step = 0; step < iterations; step++)
            {
                var kStar = CalculateCovarianceVector(inputs, newPoint, sigmaF, lengthScale);
                // Holds the residual, predicted value minus target; a positive residual moves the
                // point toward lower predicted values.
                var grad = InterpolateValue(K, kStar, outputs) - targetValue;
                var gradientStep = new double[2];

                for (int d = 0; d < 2; d++)
                {
                    // The step direction follows the model's gradient: the kernel derivative over
                    // all buffered pixels, weighted by the fitted coefficients.
                    var kStarGrad = new double[inputs.Length];
                    for (int i = 0; i < inputs.Length; i++)
                    {
                        kStarGrad[i] = -kStar[i] * (newPoint[d] - inputs[i][d]) / Math.Pow(lengthScale, 2);
                    }
                    // 2 times the residual times the derivative of the prediction is the
                    // derivative of the squared residual along coordinate d.
                    gradientStep[d] = 2 * grad * InterpolateValue(K, kStarGrad, outputs);
                }

                for (int d = 0; d < 2; d++)
                {
                    newPoint[d] -= learningRate * gradientStep[d];
                }

                if (Math.Abs(grad) < 1e-6)
                {
                    break;
                }
            }

            return newPoint;
        }
    }
}
